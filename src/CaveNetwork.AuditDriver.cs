/*
 * A coroutine on the cave network root that waits for the build to pass and the local player to
 * spawn, sharing one 60-second real-time deadline for both waits. It then renders up to 24 PNG
 * views from integrity samples through an offscreen camera, moving the player to each eye point.
 * Floor and headroom are rechecked for every sample, entrances and ore spread are audited, and up
 * to four ore guards are spawned and checked 4 seconds later for having left the caves. After
 * reports are written and the player is restored, any failure calls Fail and stops. Success logs
 * and may quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        // Drives the hidden cave audit (-mr-cave-audit) on the built network root: views
        // from sampled cave points, entrance routes, ore spread, guards staying inside.
        private sealed partial class CaveVisualAuditController : MonoBehaviour
        {
            private const int ViewCount = 24;

            private IEnumerator Start()
            {
                float deadline = Time.realtimeSinceStartup + 60f;
                while (BuildResult.State == CaveBuildState.Building && Time.realtimeSinceStartup < deadline) yield return null;
                if (BuildResult.State != CaveBuildState.Passed) { Fail("Cave audit: build state " + BuildResult.State); yield break; }
                while (PlayerMovement.Instance == null && Time.realtimeSinceStartup < deadline) yield return null;
                if (PlayerMovement.Instance == null) { Fail("Cave audit: the local player did not spawn."); yield break; }
                Directory.CreateDirectory(CaveAuditMode.OutputDirectory);
                yield return new WaitForSecondsRealtime(1f);

                Transform player = PlayerMovement.Instance.transform;
                Vector3 playerStart = player.position;
                GameObject cameraObject = new GameObject("Cave Audit Camera");
                Camera camera = cameraObject.AddComponent<Camera>();
                // The camera stays disabled and is drawn only by explicit Render calls into the
                // 640x360 texture.
                camera.enabled = false;
                camera.fieldOfView = 75f;
                RenderTexture target = new RenderTexture(640, 360, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                List<AuditView> views = new List<AuditView>();
                try
                {
                    // Stops early when there are no samples, which leaves views empty and fails
                    // the audit below.
                    for (int index = 0; index < ViewCount && IntegritySamples.Count > 0; index++)
                    {
                        CaveIntegritySample sample = SelectAuditSample(index);
                        // Places the eye 1.68 above the bottom of the sample along its own up
                        // axis. With Height 4, the center moves down by 2 - 1.68 = 0.32.
                        Vector3 eye = sample.Center - sample.Rotation * Vector3.up * (sample.Height * 0.5f - 1.68f);
                        Vector3 forward = Vector3.ProjectOnPlane(sample.Rotation * Vector3.forward, Vector3.up);
                        // A forward that is nearly vertical flattens to almost zero, so world
                        // forward is used instead of an undefined look rotation.
                        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
                        player.position = eye - Vector3.up * 1.6f;
                        camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(forward.normalized, Vector3.up));
                        // Pushes the moved transforms into the physics scene before the checks
                        // that follow.
                        Physics.SyncTransforms();
                        AuditView view = new AuditView
                        {
                            Index = index + 1, Source = sample.Source, Position = eye, Forward = forward.normalized,
                            Inside = IsInside(eye), Floor = HasThreePointAuditFloor(transform, sample, eye), Headroom = HasAuditHeadroom(transform, eye)
                        };
                        Color32[] pixels = Render(camera, target, "view-" + view.Index.ToString("00") + ".png");
                        MeasureImage(pixels, out view.MeanLuminance, out view.BlackFraction, out view.CyanFraction);
                        views.Add(view);
                    }
                }
                finally
                {
                    // The target is detached from the camera before the texture is destroyed.
                    camera.targetTexture = null;
                    Destroy(target);
                    Destroy(cameraObject);
                }

                int floorPasses = 0, headroomPasses = 0;
                foreach (CaveIntegritySample sample in IntegritySamples)
                {
                    Vector3 eye = sample.Center - sample.Rotation * Vector3.up * (sample.Height * 0.5f - 1.68f);
                    if (HasThreePointAuditFloor(transform, sample, eye)) floorPasses++;
                    if (HasAuditHeadroom(transform, eye)) headroomPasses++;
                }
                List<EntranceAudit> entrances = AuditEntrances(transform);
                OreDistributionAudit ores = AuditOreDistribution();

                // Spawn ore guards, let them move, then count those that left the caves.
                Dictionary<int, Vector3> guards = new Dictionary<int, Vector3>();
                CaveOreGuardController guard = GetComponent<CaveOreGuardController>();
                for (int attempt = 0; guard != null && attempt < 4; attempt++)
                    if (guard.SpawnAuditGuard(out int mobId) && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) && mob != null)
                        guards[mobId] = mob.transform.position;
                // Waits only when at least one guard spawned. This wait uses scaled game time,
                // unlike the real-time waits above.
                if (guards.Count > 0) yield return new WaitForSeconds(4f);
                int moved = 0, escaped = 0;
                foreach (KeyValuePair<int, Vector3> entry in guards)
                {
                    if (!MobManager.Instance.mobs.TryGetValue(entry.Key, out Mob mob) || mob == null) continue;
                    // Movement over 0.5 units (0.25 squared) counts as moved. That number is
                    // reported but does not fail the audit. Only escapes do.
                    if ((mob.transform.position - entry.Value).sqrMagnitude > 0.25f) moved++;
                    if (!IsInside(mob.transform.position)) escaped++;
                    MobManager.Instance.RemoveMob(entry.Key);
                    Destroy(mob.gameObject);
                }

                try { WriteAuditReports(views, entrances, ores, floorPasses, headroomPasses, guards.Count, moved, escaped); }
                catch (Exception exception) { Fail("Cave audit report failed: " + exception.Message); yield break; }
                finally { player.position = playerStart; }

                List<string> failures = new List<string>();
                if (views.Count == 0) failures.Add("no audit views");
                if (views.Any(view => !view.Inside || !view.Floor || !view.Headroom)) failures.Add("a view lacks floor, headroom or cave volume");
                // Every sample, not just the rendered ones, must pass both floor and headroom.
                if (floorPasses != IntegritySamples.Count || headroomPasses != IntegritySamples.Count)
                    failures.Add($"samples floor {floorPasses}/{IntegritySamples.Count}, headroom {headroomPasses}/{IntegritySamples.Count}");
                if (entrances.Count == 0 || entrances.Any(audit => !audit.Passed)) failures.Add("entrance routes " + entrances.Count(audit => audit.Passed) + "/" + entrances.Count);
                if (ores.EmptyLongSections > 0) failures.Add(ores.EmptyLongSections + " long sections without ore");
                if (escaped > 0) failures.Add(escaped + " cave guards escaped");
                if (failures.Count > 0) { Fail("Cave audit failed: " + string.Join("; ", failures.ToArray())); yield break; }
                Plugin.Log.LogInfo("CAVE_AUDIT_COMPLETE output=" + CaveAuditMode.OutputDirectory + "; views=" + views.Count);
                if (CaveAuditMode.AutoExit) Application.Quit(0);
            }

            private static Color32[] Render(Camera camera, RenderTexture target, string file)
            {
                // The active RenderTexture is saved so the finally block can restore it. The
                // temporary Texture2D is destroyed even if encoding or writing fails.
                RenderTexture previous = RenderTexture.active;
                Texture2D image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                try
                {
                    camera.Render();
                    RenderTexture.active = target;
                    image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                    image.Apply();
                    File.WriteAllBytes(Path.Combine(CaveAuditMode.OutputDirectory, file), image.EncodeToPNG());
                    return image.GetPixels32();
                }
                finally
                {
                    RenderTexture.active = previous;
                    Destroy(image);
                }
            }
        }
    }
}
