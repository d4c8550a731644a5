/*
 * Gives chest objects their looks and tags: two empty marker components tag objects by type alone,
 * the rare marker restyles its loot container on wake, and the mythical glow adds a red point
 * light on wake and, a frame later, builds a flattened ruby seal with three sphere facets above
 * the chest, all sharing one material.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class FreeMythicalChestMarker : MonoBehaviour
    {
    }

    internal sealed class FreePowerupChestMarker : MonoBehaviour
    {
    }

    internal sealed class RarePowerupChestMarker : MonoBehaviour
    {
        /// <summary>
        /// Runs when the component wakes, so the rare look is applied as soon as the marker is
        /// added; it reads the LootContainerInteract on this same object.
        /// </summary>
        private void Awake()
        {
            MythicalArtifactService.ApplyRareAppearance(GetComponent<LootContainerInteract>());
        }
    }

    internal sealed class MythicalChestGlow : MonoBehaviour
    {
        private void Awake()
        {
            var light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.1f, 0.035f);
            light.range = 5.2f;
            light.intensity = 0.86f;
            light.shadows = LightShadows.None;
        }

        private IEnumerator Start()
        {
            // Waits one frame so renderers added alongside this component exist before bounds are
            // measured.
            yield return null;

            // A child already named like the seal means the decoration exists, so it is not built
            // twice.
            if (transform.Find("Mythical Red Seal") != null)
                yield break;

            var renderers = GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
                yield break;

            // Bounds are the union of all child renderers, including inactive ones.
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            var seal = GameObject.CreatePrimitive(PrimitiveType.Cube);
            seal.name = "Mythical Red Seal";
            var collider = seal.GetComponent<Collider>();
            // Colliders are removed so the decorations add no physics shapes.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            seal.transform.SetParent(transform, true);
            seal.transform.position = bounds.center + Vector3.up * (bounds.extents.y + 0.12f);
            // A 1 by 2 footprint gives 0.18; a 3 by 3 one gives 0.54, clamped to 0.42.
            var sealSize = Mathf.Clamp(Mathf.Min(bounds.size.x, bounds.size.z) * 0.18f, 0.18f, 0.42f);
            seal.transform.localScale = new Vector3(sealSize, sealSize * 0.36f, sealSize);
            seal.transform.rotation = Quaternion.Euler(0f, 45f, 0f);

            var renderer = seal.GetComponent<MeshRenderer>();
            var shader = Shader.Find("Standard");
            // Without the Standard shader, the cube's own material is used instead.
            var material = shader != null
                ? new Material(shader)
                : renderer.material;
            material.name = "Muck Replayable Mythical Chest Ruby";
            if (material.HasProperty("_Color"))
                material.color = new Color(0.42f, 0.018f, 0.012f, 1f);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(0.5f, 0.014f, 0.006f) * 0.34f);
            }
            renderer.sharedMaterial = material;

            for (int i = 0; i < 3; i++)
            {
                var facet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                facet.name = "Mythical Ruby Facet";
                var facetCollider = facet.GetComponent<Collider>();
                if (facetCollider != null) UnityEngine.Object.Destroy(facetCollider);
                facet.transform.SetParent(transform, true);
                // Facets sit at 0, 120 and 240 degrees, sealSize times 0.72 out from the centre.
                float angle = i * 120f * Mathf.Deg2Rad;
                facet.transform.position = bounds.center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * sealSize * 0.72f
                    + Vector3.up * (bounds.extents.y + sealSize * 0.38f);
                facet.transform.localScale = new Vector3(sealSize * 0.38f, sealSize * 0.64f, sealSize * 0.38f);
                facet.transform.rotation = Quaternion.Euler(0f, i * 120f + 45f, 0f);
                facet.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
    }
}
