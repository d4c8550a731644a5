/*
 * Runs a fixed sequence of audits once and writes a pass/fail summary. Begin creates a single
 * persistent controller, but only when ArmorAuditMode is enabled and no controller is running.
 * Unity then runs Start as a coroutine: it waits one second of real time, runs the localization
 * and rainbow UI audits through Step, then checks the player save round trip, adding one line per
 * check to results. Step judges each audit by reading that audit's own report file. The summary
 * goes to armor-audit.txt, and with AutoExit the process quits with exit code 19 on any failure
 * and 0 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    // Drives the hidden armor audit world (-mr-armor-audit) once it is built: the UI, localization and player-save checks.
    internal sealed class ArmorVisualAuditController : MonoBehaviour
    {
        /// <summary>
        /// The one live controller. Begin refuses to start a second driver while this is set, and
        /// OnDestroy clears it.
        /// </summary>
        static ArmorVisualAuditController running;
        /// <summary>
        /// Report lines in order: one per check, each starting with PASS or FAIL, then a final
        /// RESULT line.
        /// </summary>
        readonly List<string> results = new List<string>();

        internal static void Begin()
        {
            if (!ArmorAuditMode.Enabled || running != null) return;
            try
            {
                GameObject host = new GameObject("Armor Visual Audit");
                DontDestroyOnLoad(host);
                running = host.AddComponent<ArmorVisualAuditController>();
            }
            catch (Exception exception)
            {
                ArmorAuditMode.WriteFailure("Armor audit could not start: " + exception.Message);
            }
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(ArmorAuditMode.OutputDirectory);
            // A realtime wait, so the delay holds even if Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(1f);
            yield return Step("localization", LocalizationVisualAudit.Run(), "localization-rendering-tests.txt");
            yield return Step("rainbow-ui", RainbowUiAudit.Run(), "rainbow-ui-tests.txt");
            bool roundTrip;
            string details;
            try { roundTrip = RunSaveService.AuditPlayerRoundTrip(out details); }
            catch (Exception exception) { roundTrip = false; details = exception.Message; }
            results.Add((roundTrip ? "PASS" : "FAIL") + " | player-roundtrip | " + details);
            // The overall result is FAIL if any earlier line starts with FAIL, compared ordinally.
            bool failed = results.Any(line => line.StartsWith("FAIL", StringComparison.Ordinal));
            results.Add("RESULT | " + (failed ? "FAIL" : "PASS"));
            try { File.WriteAllLines(Path.Combine(ArmorAuditMode.OutputDirectory, "armor-audit.txt"), results); }
            catch (Exception exception) { Plugin.Log.LogError("Armor audit report failed: " + exception.Message); failed = true; }
            Plugin.Log.LogInfo("ARMOR_AUDIT_COMPLETE output=" + ArmorAuditMode.OutputDirectory + "; failed=" + failed);
            if (ArmorAuditMode.AutoExit) Application.Quit(failed ? 19 : 0);
        }

        // Runs one audit routine (nested routines included); an exception fails that audit instead of stopping the driver.
        IEnumerator Step(string name, IEnumerator routine, string file)
        {
            // Nested routines are flattened with a stack. A yielded IEnumerator is pushed and run
            // to its end before the outer routine resumes. Any other yielded value is passed up to
            // Unity unchanged.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                bool moved;
                object current = null;
                try
                {
                    moved = stack.Peek().MoveNext();
                    if (moved) current = stack.Peek().Current;
                }
                catch (Exception exception)
                {
                    results.Add("FAIL | " + name + " | " + exception.Message);
                    // Ending here skips the file read below, so an audit that throws records only
                    // this FAIL line with its message.
                    yield break;
                }
                if (!moved) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            string path = Path.Combine(ArmorAuditMode.OutputDirectory, file);
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            int failures = lines.Count(line => line.StartsWith("FAIL", StringComparison.Ordinal));
            // An audit passes only if its file exists, has at least one line, and no line starts
            // with FAIL. For example, 12 lines with none failing gives "PASS | localization |
            // checks=12; failures=0". A missing file gives checks=0 and FAIL.
            results.Add((lines.Length > 0 && failures == 0 ? "PASS" : "FAIL") + " | " + name + " | checks=" + lines.Length + "; failures=" + failures);
        }

        private void OnDestroy()
        {
            // Clears the static only when this is the registered instance.
            if (running == this) running = null;
        }
    }
}
