/*
 * Regression checks for two presentation features: third-person camera smoothing that should not
 * depend on frame rate, and per-renderer structure tinting through material property blocks. Each
 * result goes to a caller-supplied callback that takes a test name, a pass flag and a detail
 * message. The camera checks call ThirdPersonCameraSmoothing's Step, Constrain and Reset in a
 * fixed order, so each check depends on the filter state left by the one before. The tint checks
 * drive StructureUpgradeService.ApplyRendererTint on two renderers that share the same two
 * materials, then destroy everything they created.
 */
using System;
using UnityEngine;

namespace MuckReforged
{
    internal static class PresentationRegressionTests
    {
        internal static void Run(Action<string, bool, string> check)
        {
            CheckCamera(check);
            CheckTint(check);
        }

        /// <summary>
        /// Comparing the squared length with 1e-6 means the points must lie within 0.001 of each
        /// other.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b)
        { return (a - b).sqrMagnitude < 0.000001f; }
        /// <summary>
        /// Each channel, alpha included, must match within 1e-5.
        /// </summary>
        private static bool Near(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.00001f && Mathf.Abs(a.g - b.g) < 0.00001f &&
                Mathf.Abs(a.b - b.b) < 0.00001f && Mathf.Abs(a.a - b.a) < 0.00001f;
        }

        private static void CheckCamera(Action<string, bool, string> check)
        {
            var head = new Vector3(0f, 1.6f, 0f);
            var desired = new Vector3(0.58f, 1.6f, -4.5f);
            var target = Vector3.zero;
            // Each rate simulates half a second: 15, 30 or 72 steps of 1/fps. The 30 FPS result
            // becomes the baseline, so the other rates pass only if the output depends on elapsed
            // time and not on the number of frames.
            foreach (int fps in new[] { 30, 60, 144 })
            {
                var filter = new ThirdPersonCameraSmoothing();
                var position = head;
                for (int i = 0; i < fps / 2; ++i) position = filter.Step(head, desired, 1f / fps);
                check("camera-converges-" + fps, Vector3.Distance(position, desired) < 0.001f,
                    string.Format("after 0.5s: separation={0:F6}; desired=4.5", Mathf.Abs(position.z)));
                if (fps == 30) target = position;
                else
                {
                    check("camera-equal-time-" + fps, Near(target, position), "same elapsed time at 30 FPS and " + fps + " FPS");
                }
            }

            var varied = new ThirdPersonCameraSmoothing();
            var same = head;
            // Ten pairs of 20 ms and 30 ms frames also add up to 0.5 s. Only the output of the
            // second step in each pair is kept for comparison with the baseline.
            for (int i = 0; i < 10; ++i) { varied.Step(head, desired, 0.02f); same = varied.Step(head, desired, 0.03f); }
            check("camera-variable-frame-times", Near(same, target), "alternating 20/30ms frames over 0.5s");
            // A zero-length step with a distant head position must return the previous output, so
            // an initialized filter must not snap to a replaced rig.
            var ignored = varied.Step(new Vector3(999f, 999f, 999f), desired, 0.0f);
            check("camera-ignores-vanilla-reset", Near(ignored, same), "initialized state ignores a replaced rig position");
            var correction = new Vector3(0.1f, head.y, -0.4f);
            // The next zero-length Step must return the correction exactly, so the filter has to
            // carry the constrained position forward.
            varied.Constrain(correction);
            check("camera-retains-collision-correction", Near(varied.Step(head, desired, 0f), correction),
                "next frame starts at the collision-corrected position");
            // After Reset, the first Step must return the head position it is given, with no
            // smoothing from the old history.
            varied.Reset();
            var teleport = new Vector3(40f, 8f, 90f);
            check("camera-reset-reseeds", Near(varied.Step(teleport, desired, 0f), teleport),
                "toggle/rig replacement clears old camera history");
        }

        private static Color ReadColor(Renderer renderer, int index)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, index);
            return block.GetColor("_Color");
        }

        private static void CheckTint(Action<string, bool, string> check)
        {
            // If the shader is missing, that failure is reported and the rest of the tint checks
            // are skipped.
            var shader = Shader.Find("Standard");
            check("structure-tint-test-shader", shader != null,
                "Standard shader required for renderer property-block tests");
            if (shader == null) return;
            GameObject existing = null, joining = null;
            Material foundation = null, wall = null;
            try
            {
                var foundationColor = new Color(0.31f, 0.22f, 0.13f, 1f);
                var wallColor = new Color(0.82f, 0.74f, 0.65f, 1f);
                foundation = new Material(shader){ color = foundationColor };
                wall = new Material(shader){ color = wallColor };
                existing = new GameObject("Structure tint regression existing");
                joining = new GameObject("Structure tint regression joining");
                var rendererA = existing.AddComponent<MeshRenderer>();
                var rendererB = joining.AddComponent<MeshRenderer>();
                rendererA.sharedMaterials = new[]{ foundation, wall };
                rendererB.sharedMaterials = new[]{ foundation, wall };
                // A stable unrelated per-material property must survive tinting.
                var preserved = new MaterialPropertyBlock();
                preserved.SetFloat("_Glossiness", 0.123f);
                // The float is set only on renderer A's slot 0, the same slot the tint writes.
                rendererA.SetPropertyBlock(preserved, 0);

                // Renderer A gets one application, then 50 more, and must keep its first color.
                // Renderer B's blocks are cleared and tinted once, like a late joiner, and both
                // slots must match A.
                for (int tier = 1; tier <= 3; ++tier)
                {
                    StructureUpgradeService.ApplyRendererTint(rendererA, tier);
                    var firstA0 = ReadColor(rendererA, 0);
                    for (int repeat = 0; repeat < 50; ++repeat)
                        StructureUpgradeService.ApplyRendererTint(rendererA, tier);
                    rendererB.SetPropertyBlock(null, 0);
                    rendererB.SetPropertyBlock(null, 1);
                    StructureUpgradeService.ApplyRendererTint(rendererB, tier);
                    check("structure-repair-idempotent-tier-" + tier, Near(firstA0, ReadColor(rendererA, 0)),
                        "50 repeated repair/sync applications");
                    check("structure-late-join-tier-" + tier,
                        Near(ReadColor(rendererA, 0), ReadColor(rendererB, 0)) &&
                        Near(ReadColor(rendererA, 1), ReadColor(rendererB, 1)),
                        "upgrade history and repairs match a snapshot for both material slots");
                }
                // The source colors must be unchanged, and slot 0 must still hold the same shared
                // material object.
                check("structure-source-materials-unchanged", Near(foundation.color, foundationColor) && Near(wall.color, wallColor) &&
                    ReferenceEquals(rendererA.sharedMaterials[0], foundation) && ReferenceEquals(rendererB.sharedMaterials[0], foundation),
                    "no shared-material mutation or material instantiation");
                preserved.Clear();
                rendererA.GetPropertyBlock(preserved, 0);
                check("structure-preserves-other-overrides", Mathf.Abs(preserved.GetFloat("_Glossiness") - 0.123f) < 0.00001f,
                    "unrelated per-material property survives tint updates");

                // B's tier-3 color is captured first so it can be checked again after A drops to
                // tier 0.
                var before = ReadColor(rendererB, 0);
                StructureUpgradeService.ApplyRendererTint(rendererA, 0);
                check("structure-tier-zero-restores", Near(ReadColor(rendererA, 0), foundationColor) && Near(ReadColor(rendererA, 1), wallColor),
                    "tier zero restores each source color");
                check("structure-renderer-isolation", Near(ReadColor(rendererB, 0), before),
                    "changing one renderer does not retint another using the same materials");
            }
            finally
            {
                // Cleanup runs even if a check throws.
                if (existing != null) UnityEngine.Object.Destroy(existing);
                if (joining != null) UnityEngine.Object.Destroy(joining);
                if (foundation != null) UnityEngine.Object.Destroy(foundation);
                if (wall != null) UnityEngine.Object.Destroy(wall);
            }
        }
    }
}
