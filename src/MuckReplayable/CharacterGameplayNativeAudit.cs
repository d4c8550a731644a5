/*
 * Drives a live check that appearance settings reach the local player's third-person model. It
 * saves the current colors, eye angles, camera state and day time, writes known test values,
 * enables the audit view and waits in real time so the live controller can apply them. It then
 * reads the model's materials and eye pupils, captures a screenshot, and tests that each eye
 * follows its own angles. A finally block puts every saved value back, and a final PASS or FAIL
 * line is appended to the report.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    // Runs a live third-person scenario and restores every volatile control.
    internal static class CharacterGameplayNativeAudit
    {
        /// <summary>
        /// Only set at the end of a fully completed run, so any early exit leaves it false.
        /// </summary>
        internal static bool Passed { get; private set; }

        /// <summary>
        /// Coroutine: the caller must iterate it, for example through StartCoroutine; `capture`
        /// takes a file name and a caption and returns whether the shot succeeded.
        /// </summary>
        internal static IEnumerator Run(Camera camera, StringBuilder report, Func<string, string, bool> capture)
        {
            Passed = false;
            var controller = UnityEngine.Object.FindObjectOfType<ThirdPersonController>();
            // This exit comes before the try block, so nothing has been changed and no final
            // PASS/FAIL line is written.
            if (PlayerMovement.Instance == null || controller == null)
            {
                report.AppendLine("NATIVE GAME APPEARANCE FAIL: no local playing actor.");
                yield break;
            }

            // Indexed by the region number from CharacterAppearance.Region, so valid regions are 0
            // to 2.
            var colors = new[]
            {
                new Color(.42f, .76f, .90f),
                new Color(.90f, .20f, .50f),
                new Color(.20f, .80f, .35f)
            };
            var oldSkin = Plugin.Settings.SkinTone.Value;
            var oldHair = Plugin.Settings.HairColor.Value;
            var oldPants = Plugin.Settings.PantsColor.Value;
            var oldEyes = CharacterAppearance.CurrentEyes();
            var oldAudit = ThirdPersonController.Active;
            var oldCulling = camera.cullingMask;
            var oldClear = camera.clearFlags;
            var oldTime = DayCycle.time;
            var modelRenderers = Array.Empty<Renderer>();
            var oldRendererLayers = Array.Empty<int>();
            try
            {
                CharacterAppearance.Save(colors);
                // Four components with distinct nonzero values, so the later checks can see each
                // eye move away from neutral.
                CharacterAppearance.SaveEyes(new Vector4(30f, 12f, -25f, -16f));
                controller.SetAuditView(true);
                // Uses real time so the wait still passes if the game's time scale is zero.
                yield return new WaitForSecondsRealtime(1.5f);

                var model = ThirdPersonController.LocalAvatarRoot?.gameObject;
                if (model == null)
                {
                    report.AppendLine("NATIVE GAME APPEARANCE FAIL: no actual third-person model.");
                    // Leaving here still runs the finally restore, but it skips the closing report
                    // line.
                    yield break;
                }
                var binding = model.GetComponent<CharacterEyeLook>();
                bool passed = binding != null && binding.Bound && binding.Angles == CharacterAppearance.CurrentEyes();
                int colored = 0;
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    var initial = materials.Select(material => material?.name).ToArray();
                    for (int i = 0; i < materials.Length; i++)
                    {
                        int region = CharacterAppearance.Region(renderer.name, initial, i);
                        if (region < 0)
                            continue;
                        var block = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(block, i);
                        var value = block.GetColor("_Color");
                        // Compares 8-bit hex strings rather than floats, so differences smaller
                        // than one 8-bit step still match and alpha is ignored.
                        passed &= ColorUtility.ToHtmlStringRGB(value) == ColorUtility.ToHtmlStringRGB(colors[region]);
                        colored++;
                    }
                }
                // Requires exactly three colored slots; an extra matching slot fails as well as a
                // missing one.
                passed &= colored == 3;
                var neutralEyes = binding?.NeutralPositions ?? Array.Empty<Vector3>();
                var directedEyes = binding?.PupilPositions ?? Array.Empty<Vector3>();
                bool directed = directedEyes.Length == 2 && Vector3.Distance(directedEyes[0], neutralEyes[0]) > .001f &&
                    Vector3.Distance(directedEyes[1], neutralEyes[1]) > .001f;
                passed &= directed;
                report.AppendLine("NATIVE GAME APPEARANCE: playing=" + (GameManager.state == GameManager.GameState.Playing) +
                    "; colorSlots=" + colored + "; eyesBound=" + binding?.Bound +
                    "; bothMoved=" + directed);
                foreach (var renderer in PlayerMovement.Instance.GetComponentsInChildren<Renderer>(true))
                    report.AppendLine("NATIVE FIRST-PERSON MATERIALS: " + renderer.name + "; " +
                        string.Join(",", renderer.sharedMaterials.Select(material => material?.name)));

                modelRenderers = model.GetComponentsInChildren<Renderer>(true);
                // Layers are recorded per renderer, index-aligned with modelRenderers, so the
                // finally block can restore them.
                oldRendererLayers = modelRenderers.Select(renderer => renderer.gameObject.layer).ToArray();
                camera.cullingMask = -33;
                camera.clearFlags = CameraClearFlags.Skybox;
                DayCycle.time = .3f;
                if (binding?.Bound == true)
                {
                    var target = binding.EyeBounds.center;
                    // Puts the camera 2 units in front of the model and 0.1 up, aimed at the
                    // center of the eye bounds.
                    camera.transform.position = target + model.transform.forward * 2f + model.transform.up * .1f;
                    camera.transform.LookAt(target);
                    passed &= capture("gameplay-eye-directions.png", "Actual playing third-person avatar, live preferences/controller applied");
                }

                // Zeroes the first two components but keeps the last two, so pupil 0 should return
                // to neutral while pupil 1 stays where it was directed.
                CharacterAppearance.SaveEyes(new Vector4(0f, 0f, -25f, -16f));
                yield return new WaitForSecondsRealtime(1.2f);
                var returnedEyes = binding?.PupilPositions ?? Array.Empty<Vector3>();
                bool independent = returnedEyes.Length == 2 && Vector3.Distance(returnedEyes[0], neutralEyes[0]) < .001f &&
                    Vector3.Distance(returnedEyes[1], directedEyes[1]) < .001f;
                passed &= independent;
                report.AppendLine("NATIVE GAME EYE INDEPENDENCE: leftResetRightUnchanged=" + independent);

                // Writes the full test angles again and then confirms the binding follows the
                // stored preference a second time.
                CharacterAppearance.SaveEyes(new Vector4(30f, 12f, -25f, -16f));
                yield return new WaitForSecondsRealtime(1.2f);
                passed &= binding != null && binding.Angles == CharacterAppearance.CurrentEyes();
                // Reports the combined result of all checks, not only this last comparison.
                report.AppendLine("NATIVE GAME PREFERENCE RESTORE: colorsAndEyesReadByLiveController=" + passed);
                Passed = passed;
            }
            finally
            {
                // Skips renderers destroyed during the run; the arrays are empty if the run exited
                // before recording them.
                for (int i = 0; i < modelRenderers.Length; i++)
                    if (modelRenderers[i] != null)
                        modelRenderers[i].gameObject.layer = oldRendererLayers[i];
                camera.cullingMask = oldCulling;
                camera.clearFlags = oldClear;
                DayCycle.time = oldTime;
                Plugin.Settings.SkinTone.Value = oldSkin;
                Plugin.Settings.HairColor.Value = oldHair;
                Plugin.Settings.PantsColor.Value = oldPants;
                CharacterAppearance.SaveEyes(oldEyes);
                // Turns the audit view off only if it was off before the run, so an already active
                // view stays on.
                if (!oldAudit)
                    controller.SetAuditView(false);
            }
            report.AppendLine("NATIVE GAME APPEARANCE " + (Passed ? "PASS" : "FAIL") +
                ": real playing actor and live appearance controller, not a menu-only clone.");
        }
    }
}
