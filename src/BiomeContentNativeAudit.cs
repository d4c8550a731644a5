/*
 * Coroutine that checks the plains surface of a built biome world. It fails at once if there is no
 * built world or no camera. Otherwise it waits for the end of the frame, so rendering is done
 * before AuditPlainsSurface runs with the capture callback. The outcome goes to Passed and to the
 * report.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    internal static partial class BiomeContentNativeAudit
    {
        internal static IEnumerator Run(Camera camera, StringBuilder report, Func<string, string, bool> capture)
        {
            // Passed is reset first, so an early exit or an exception leaves it false.
            Passed = false;
            if (!BiomeExpansion.Built || BiomeExpansion.Root == null || BiomeExpansion.Terrain == null || camera == null)
            {
                report.AppendLine("NATIVE BIOME CONTENT FAIL: no built biome world or audit camera");
                yield break;
            }
            yield return new WaitForEndOfFrame();
            bool passed;
            try { passed = AuditPlainsSurface(camera, report, capture); }
            catch (Exception exception)
            {
                report.AppendLine("NATIVE BIOME CONTENT FAIL: " + exception.Message);
                passed = false;
            }
            Passed = passed;
            report.AppendLine(passed ? "NATIVE BIOME CONTENT PASS: opaque native grass on plains" : "NATIVE BIOME CONTENT FAIL");
        }
    }
}
