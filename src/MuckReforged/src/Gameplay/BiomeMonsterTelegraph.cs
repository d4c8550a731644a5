/*
 * Builds a flat, translucent ground marker that outlines a monster trait's area, then lets callers
 * tint-pulse it, hide or show it, and destroy it. Build assembles the outline from thin quads
 * whose corners are snapped to the sampled ground height, picks the layout from trait.Shape, and
 * attaches a renderer with an alpha-blended material. Pulse and Show act only on objects Build
 * created, and Dispose destroys and clears them, so Build can be called repeatedly on one
 * instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    // Biome monster telegraphs. Each source owns its own geometry; Build
    // disposes that source's previous object before creating the next one.
    // Active zones use an always-pass depth test, so their translucent color
    // stays visible even when the geometry is behind grass.
    internal sealed class BiomeMonsterTelegraph : IDisposable
    {
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// Base tint kept from Build; Pulse always blends from it, so repeated pulses never
        /// compound.
        /// </summary>
        private Color color;

        internal GameObject Root { get; private set; }
        /// <summary>
        /// False when the material is missing, or the shader has no _ZTest property, as can happen
        /// with the fallback shader.
        /// </summary>
        internal bool GrassReadable => material != null && material.HasProperty("_ZTest") && material.GetInt("_ZTest") == (int)UnityEngine.Rendering.CompareFunction.Always;

        internal void Build(Transform owner, MonsterTrait trait, Vector3 point, Vector3 forward, Color tint)
        {
            // Releasing the previous GameObject, mesh and material first keeps a rebuild from
            // leaking them.
            Dispose();
            color = tint;
            Root = new GameObject("Biome trait telegraph " + trait.Id);
            Root.transform.position = point;
            // Decals lie flat regardless of the monster's orientation; mesh
            // vertices are snapped to the sampled ground height.
            Root.transform.rotation = Quaternion.identity;
            Root.transform.localScale = Vector3.one;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Forward turned 90° about Y in the XZ plane, e.g. forward (0,0,1) gives right
            // (1,0,0); it keeps forward's horizontal length rather than being normalized.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            // Emits one quad 0.26 wide (0.13 each side) along a to b in coordinates local to
            // point; each corner goes to world space, takes the ground hit height when the ground
            // sample succeeds, then returns to local space lifted 0.16.
            void Line(Vector3 a, Vector3 b)
            {
                Vector3 side = Vector3.Cross(Vector3.up, b - a).normalized * 0.13f;
                int start = vertices.Count;
                foreach (Vector3 local in new[] { a - side, a + side, b + side, b - side })
                {
                    Vector3 world = point + local;
                    if (BiomeExpansion.Ground(world, out RaycastHit hit)) world.y = hit.point.y;
                    vertices.Add(world - point + Vector3.up * 0.16f);
                }
                // Two triangles (0,1,2) and (0,2,3) cover the quad; culling is turned off later,
                // so winding does not hide either face.
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            void Circle(Vector3 center)
            {
                const int segments = 24;
                for (int index = 0; index < segments; index++)
                {
                    float start = index * Mathf.PI * 2f / segments;
                    // Ending at index + 0.8 leaves a 20% gap before the next segment, so the ring
                    // draws as 24 dashes.
                    float end = (index + 0.8f) * Mathf.PI * 2f / segments;
                    Line(
                        center + new Vector3(Mathf.Cos(start), 0f, Mathf.Sin(start)) * trait.Radius,
                        center + new Vector3(Mathf.Cos(end), 0f, Mathf.Sin(end)) * trait.Radius);
                }
            }
            // The cone spans ±50°, 100° in total, so each of the 16 arc pieces covers 6.25°.
            const float AlignedConeHalfAngle = 50f * Mathf.Deg2Rad;
            const int ConeOutlineSegments = 16;
            Vector3 ConeEdge(float angle) => forward * (Mathf.Cos(angle) * trait.Radius) + right * (Mathf.Sin(angle) * trait.Radius);
            if (trait.Shape == MonsterTraitShape.Cone)
            {
                // Circle-sector outline around the monster's forward vector
                // with the gameplay radius.
                Line(Vector3.zero, ConeEdge(-AlignedConeHalfAngle));
                Line(Vector3.zero, ConeEdge(AlignedConeHalfAngle));
                for (int segment = 0; segment < ConeOutlineSegments; segment++)
                {
                    // For segment 0, t runs from 0 to 1/16, giving an arc piece from -50° to
                    // -43.75°.
                    float start = Mathf.Lerp(-AlignedConeHalfAngle, AlignedConeHalfAngle, segment / (float)ConeOutlineSegments);
                    float end = Mathf.Lerp(-AlignedConeHalfAngle, AlignedConeHalfAngle, (segment + 1) / (float)ConeOutlineSegments);
                    Line(ConeEdge(start), ConeEdge(end));
                }
            }
            else if (trait.Shape == MonsterTraitShape.Lane)
            {
                Vector3 side = right * trait.Radius;
                // The lane length is fixed at 8 units, while its half-width comes from
                // trait.Radius; the outline is a rectangle plus a center line.
                Vector3 far = forward * 8f;
                Line(-side, side);
                Line(side, far + side);
                Line(far + side, far - side);
                Line(far - side, -side);
                Line(Vector3.zero, far);
            }
            else if (trait.Shape == MonsterTraitShape.Steps)
                for (int step = 0; step < 3; step++)
                    Circle(forward * (step * 2.5f));
            else if (trait.Shape == MonsterTraitShape.Triple)
                for (int position = -1; position <= 1; position++)
                    Circle(right * (position * 4f));
            else
                Circle(Vector3.zero);
            mesh = new Mesh { name = "Native trait warning " + trait.Id };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            // A render queue of 3100 draws after the default transparent queue of 3000.
            material = new Material(shader) { name = "Native biome trait marker", color = color, renderQueue = 3100 };
            // Each property is set only when the shader exposes it; together, ZWrite off and ZTest
            // Always draw the marker over grass without occluding it.
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            var filter = Root.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        internal void Pulse(bool active)
        {
            // Active blends 35% toward white and inactive blends 8%. The result is then scaled by
            // 0.64 to 0.96 on a 7 rad/s sine, and since alpha is scaled too, opacity throbs as
            // well.
            if (material != null)
                material.color = Color.Lerp(color, Color.white, active ? 0.35f : 0.08f)
                    * (0.8f + 0.16f * Mathf.Sin(Time.time * 7f));
        }

        internal void Show(bool visible)
        {
            if (Root != null) Root.SetActive(visible);
        }

        public void Dispose()
        {
            if (Root != null)
            {
                // Deactivating first hides the marker at once, since Destroy takes effect only at
                // the end of the frame.
                Root.SetActive(false);
                UnityEngine.Object.Destroy(Root);
            }
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (material != null) UnityEngine.Object.Destroy(material);
            // Clearing the fields turns later Pulse and Show calls into no-ops and makes a second
            // Dispose do nothing.
            Root = null;
            mesh = null;
            material = null;
        }
    }
}
