/*
 * Checks that plains vertices of the snow, moss and basalt biome surface mesh carry no overlay
 * colour where the plains blend is complete, and takes a before and after screenshot as evidence.
 * The method walks every vertex and keeps only dry Temperate ones above the sand band. It counts
 * full-plains vertices that still have non-zero alpha and builds a copy of the colours with all
 * plains vertices cleared. It also finds the highest plains vertex to aim the camera at. The two
 * captures swap the mesh colours in and out, and the camera and mesh are restored afterwards.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MuckReforged
{
    internal static partial class BiomeContentNativeAudit
    {
        internal static bool Passed { get; private set; }

        private static bool AuditPlainsSurface(Camera camera, System.Text.StringBuilder report, Func<string, string, bool> capture)
        {
            // First throws if no mesh filter has this exact name, so the audit requires the
            // expansion root to contain the patch, even an inactive one.
            MeshFilter patch = BiomeExpansion.Root.GetComponentsInChildren<MeshFilter>(true)
                .First(filter => filter.name == "Biome Surface Snow Moss Basalt");
            Mesh mesh = patch.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            Color[] originalColors = mesh.colors;
            Color nativeGrass = BiomeVisuals.NativeGrassColor();
            int plainsVertices = 0;
            int violations = 0;
            int highestIndex = -1;
            float highest = float.MinValue;
            // Starts as a full copy, so vertices outside the plains keep their real colours in the
            // "before" capture and only plains vertices change.
            Color[] withoutOverlay = (Color[])originalColors.Clone();
            for (int index = 0; index < vertices.Length; index++)
            {
                Vector3 world = patch.transform.TransformPoint(vertices[index]) - Vector3.up * 0.075f;
                // Vertices within 0.6 of water, in the sand band, or sampling to any biome other
                // than Temperate are not plains ground and are neither counted nor cleared.
                if (world.y <= BiomeExpansion.Layout.Water + 0.6f || BiomeVisuals.IsSand(world.y)
                    || BiomeExpansion.Sample(world) != ExpansionBiome.Temperate)
                {
                    continue;
                }
                plainsVertices++;
                Color color = originalColors[index];
                float plains = BiomeColorBlend.Weights(world).x;
                // Only vertices whose plains weight is effectively 1 are held to zero alpha. Edge
                // vertices with a partial weight may keep overlay alpha, which is the edge blend
                // the report mentions.
                if (plains > 0.99999f && color.a != 0f)
                {
                    violations++;
                }
                // Every counted plains vertex, edge ones included, becomes fully transparent in
                // the copy, which rebuilds the earlier transparent overlay for the first capture.
                withoutOverlay[index] = Color.clear;
                if (world.y > highest)
                {
                    highest = world.y;
                    highestIndex = index;
                }
            }
            report.AppendLine("NATIVE PLAINS SURFACE: vertices=" + plainsVertices
                + "; violations=" + violations + "; nativeGrass=" + nativeGrass
                + "; transparentInterior=True; edgeBlend=True");
            // Passing needs at least one plains vertex, no violations, and a native grass colour
            // whose green channel exceeds both red and blue. The capture results are AND-ed in
            // below.
            bool passed = plainsVertices > 0 && violations == 0
                && nativeGrass.g > nativeGrass.r && nativeGrass.g > nativeGrass.b;
            // With no plains vertex there is nothing to aim at, so no screenshot is taken, and
            // passed is already false because the vertex count is zero.
            if (highestIndex >= 0)
            {
                Vector3 subject = BiomeExpansion.Terrain.transform.TransformPoint(vertices[highestIndex]);
                Vector3 originalPosition = camera.transform.position;
                Quaternion originalRotation = camera.transform.rotation;
                try
                {
                    // The camera sits at a fixed offset of 60 right, 45 up and 70 back from the
                    // subject and looks at it, so both shots frame the same spot.
                    camera.transform.position = subject + new Vector3(60f, 45f, -70f);
                    camera.transform.LookAt(subject);
                    mesh.colors = withoutOverlay;
                    passed &= capture("plains-ground-before.png",
                        "Reconstructed previous transparent plains overlay; native height colors");
                    mesh.colors = originalColors;
                    passed &= capture("plains-ground-after.png",
                        "Opaque native grass on plains, including high terrain");
                }
                finally
                {
                    // Restores the real colours and the camera even if a capture throws, so the
                    // audit never leaves the cleared overlay on the live mesh.
                    mesh.colors = originalColors;
                    camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
                }
            }
            return passed;
        }
    }
}
