/*
 * Adds tiered low-poly armor, a helmet and a chest plate, to goblin and woodman mobs by parenting
 * generated meshes to the mob's existing rig. Supports and TryFindHeadRig pick the skinned
 * renderer and head bone; Start sizes the plates from that renderer's bounds and attaches them.
 * The two meshes and the three tier materials are static, built on first use and kept across scene
 * loads, so every armored mob shares them. Initialize should run before Start's deferred body to
 * set the tier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MuckReforged
{
internal sealed class ArmoredMobVisual : MonoBehaviour
{
    /// <summary>
    /// Static caches, so each mesh is built once for all instances.
    /// </summary>
    private static Mesh armorPlateMesh;
    private static Mesh chestPlateMesh;
    /// <summary>
    /// One material per tier, indexed 0 to 2 by GetArmorMaterial.
    /// </summary>
    private static readonly Material[] ArmorMaterials = new Material[3];
    /// <summary>
    /// Stays 0 if Initialize is never called; Start's colour choice then falls through to the third
    /// (teal) colour, and plate names end in " T0".
    /// </summary>
    private int tier;

    internal void Initialize(int value)
    {
        // Clamped so that, for example, 5 becomes 3 and 0 becomes 1.
        tier = Mathf.Clamp(value, 1, 3);
    }

    internal static bool Supports(Mob mob)
    {
        // Registered new monsters and all non-Goblin/Woodman mobs keep their original look.
        if (mob == null || mob.mobType == null) 
        {
            return false;
        }

        // Mobs found in NewMonsterRegistry are refused even if their names would match below.
        if (NewMonsterRegistry.TryGet(mob.mobType.id, out _)) 
        {
            return false;
        }

        // Type name and GameObject name are joined and lowercased, so a match in either counts.
        string typeName = ((mob.mobType.name ?? string.Empty) + " " + (mob.gameObject.name ?? string.Empty)).ToLowerInvariant();
        bool isWoodman = typeName.Contains("woodman") || typeName.Contains("villager") || mob.GetComponentInChildren<WoodmanBehaviour>() != null;
        // A name match alone is not enough; a usable head bone must also be found.
        return (typeName.Contains("goblin") || isWoodman) && TryFindHeadRig(mob, out _, out _);
    }

    private IEnumerator Start()
    {
        // Armor is attached to the existing rig instead of replacing it, so the original animations stay intact.
        yield return null;
        // Waits one frame, then deletes any earlier "Replayable Armor" children so that running
        // again does not stack a second set of plates.
        foreach (Transform stale in GetComponentsInChildren<Transform>(true)
            .Where(value => value != null && value != transform && (value.name ?? string.Empty).StartsWith("Replayable Armor", StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            Destroy(stale.gameObject);
        }

        Mob mob = GetComponent<Mob>();
        // Supports is checked again here because the mob could have changed since the component
        // was added.
        if (!Supports(mob) || !TryFindHeadRig(mob, out SkinnedMeshRenderer source, out Transform head))
        {
            yield break;
        }

        Bounds bodyBounds = source.bounds;
        // Width is the larger horizontal extent and depth the smaller. For bounds of 1.0 by 0.6,
        // width is 1.0 and depth 0.6, so helmetWidth clamps 0.34 up to 0.4 and helmetDepth clamps
        // 0.252 up to 0.34.
        float width = Mathf.Clamp(Mathf.Max(bodyBounds.size.x, bodyBounds.size.z), 0.55f, 1.8f);
        float depth = Mathf.Clamp(Mathf.Min(bodyBounds.size.x, bodyBounds.size.z), 0.42f, 1.5f);
        float helmetWidth = Mathf.Clamp(width * 0.34f, 0.4f, 0.58f);
        float helmetDepth = Mathf.Clamp(depth * 0.42f, 0.34f, 0.52f);
        float helmetHeight = Mathf.Clamp(bodyBounds.size.y * 0.15f, 0.3f, 0.48f);
        // Tier 1 is steel blue, 2 is gold, and anything else is teal.
        Color color = tier == 1 ? new Color(0.36f, 0.48f, 0.60f) : tier == 2 ? new Color(0.88f, 0.65f, 0.16f) : new Color(0.20f, 0.82f, 0.76f);
        Material armorMaterial = GetArmorMaterial(color, source.sharedMaterial);
        if (IsUsableAttachment(head, bodyBounds))
        {
            // The helmet sits above the head bone's origin along the bone's own up axis, raised by
            // slightly more than its height.
            CreatePlate("Replayable Armor Helmet", head, head.position + head.up * (helmetHeight * 1.12f),
                new Vector3(helmetWidth, helmetHeight, helmetDepth), armorMaterial, Quaternion.identity);
        }
        // The order of names is the priority: a spine bone wins over chest, and chest over body.
        // The renderer's transform is used when none match.
        Transform chestParent = FindAttachment("spine", "chest", "body") ?? source.transform;
        if (IsUsableAttachment(chestParent, bodyBounds))
        {
            Vector3 chestCenter = bodyBounds.center + Vector3.up * (bodyBounds.size.y * 0.12f);
            CreatePlate("Replayable Armor Chestplate", chestParent, chestCenter,
                new Vector3(width * 0.42f, Mathf.Clamp(bodyBounds.size.y * 0.22f, 0.4f, 0.80f), depth * 0.52f),
                armorMaterial, Quaternion.Inverse(chestParent.rotation) * transform.rotation);
        }
    }

    private static bool TryFindHeadRig(Mob mob, out SkinnedMeshRenderer rig, out Transform head)
    {
        rig = null;
        head = null;
        if (mob == null)
        {
            return false;
        }

        // Renderers are tried from most bones to fewest, skipping any under armor, weapon, rider
        // or similar objects.
        foreach (SkinnedMeshRenderer candidate in mob.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(value => value != null && value.enabled && value.bones != null && !IsExcludedRigPath(value.transform, mob.transform))
            .OrderByDescending(value => value.bones.Length))
        {
            // Of the bones whose letters-and-digits name contains "head", the shortest wins, so
            // "Head" is chosen before "HeadTop_End".
            Transform bone = candidate.bones
                .Where(value => value != null && NormalizeBone(value.name).Contains("head") && !IsExcludedRigPath(value, mob.transform))
                .OrderBy(value => NormalizeBone(value.name).Length)
                .FirstOrDefault();
            if (bone == null)
            {
                continue;
            }

            Bounds bounds = candidate.bounds;
            // A squared size outside 0.05 to 80 rejects the renderer, and so do NaN or infinite
            // sizes; the next candidate is then tried.
            if (float.IsNaN(bounds.size.x) || float.IsInfinity(bounds.size.x) || bounds.size.sqrMagnitude < 0.05f || bounds.size.sqrMagnitude > 80f)
            {
                continue;
            }
            rig = candidate;
            head = bone;
            return true;
        }
        return false;
    }

    private static bool IsExcludedRigPath(Transform value, Transform root)
    {
        // Walks up from the transform and stops at the mob root, so only names below the mob are
        // checked.
        for (Transform current = value; current != null && current != root; current = current.parent)
        {
            string name = (current.name ?? string.Empty).ToLowerInvariant();
            if (name.Contains("replayable armor") || name.Contains("passenger") || name.Contains("rider visual") || name.Contains("weapon") || name.Contains("powder bomb") || name.Contains("storm staff"))
            {
                return true;
            }
        }
        return false;
    }

    private static string NormalizeBone(string value)
    {
        // Drops spaces, underscores and punctuation and lowercases the rest, so "Head_01" becomes
        // "head01".
        return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private bool IsBodyRenderer(Renderer renderer)
    {
        // Only enabled mesh or skinned renderers count, and the size must be within the 0.002 to
        // 400 squared range checked next.
        if (renderer == null || !renderer.enabled || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
        {
            return false;
        }
        Bounds bounds = renderer.bounds;
        if (float.IsNaN(bounds.size.x) || float.IsInfinity(bounds.size.x) || bounds.size.sqrMagnitude < 0.002f || bounds.size.sqrMagnitude > 400f)
        {
            return false;
        }
        // Any ancestor named for armor, riders, weapons, indicators, shadows, crowns or crystals
        // excludes the renderer.
        for (Transform current = renderer.transform; current != null && current != transform; current = current.parent)
        {
            string name = (current.name ?? string.Empty).ToLowerInvariant();
            if (name.Contains("replayable armor") || name.Contains("passenger") || name.Contains("rider visual") || name.Contains("weapon") || name.Contains("indicator") || name.Contains("shadow") || name.Contains("storm staff") || name.Contains("powder bomb") || name.Contains("crown") || name.Contains("crystal left") || name.Contains("crystal right"))
            {
                return false;
            }
        }
        return true;
    }

    private Transform FindAttachment(params string[] names)
    {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        foreach (string candidate in names)
        {
            // Spaces are removed before matching, so "Spine 1" matches "spine". The first match in
            // hierarchy order is returned.
            Transform found = transforms.FirstOrDefault(value => value != null && !(value.name ?? string.Empty).ToLowerInvariant().Contains("replayable armor") && (value.name ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant().Contains(candidate));
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static bool IsUsableAttachment(Transform attachment, Bounds bodyBounds)
    {
        if (attachment == null)
        {
            return false;
        }
        Bounds expanded = bodyBounds;
        // Expand adds 0.8 to the total size, which is 0.4 on each side, so a bone slightly outside
        // the mesh still counts.
        expanded.Expand(0.80f);
        return expanded.Contains(attachment.position);
    }

    private void CreatePlate(string objectName, Transform attachment, Vector3 worldPosition, Vector3 worldScale,
        Material material, Quaternion localFacing)
    {
        // The tier is put in the name, as in "Replayable Armor Helmet T2". Every prefix starts
        // with "Replayable Armor", which Start removes and the rig filters skip.
        GameObject plate = new GameObject(objectName + " T" + tier);
        MeshFilter filter = plate.AddComponent<MeshFilter>();
        MeshRenderer renderer = plate.AddComponent<MeshRenderer>();
        // Helmets use the hooded plate mesh; chest plates use the angled breastplate mesh.
        filter.sharedMesh = objectName.Contains("Chestplate") ? GetChestPlateMesh() : GetArmorPlateMesh();
        renderer.sharedMaterial = material;
        attachment = attachment != null ? attachment : transform;
        // Parenting keeps the world position; position and rotation are then set explicitly in
        // world space.
        plate.transform.SetParent(attachment, true);
        plate.transform.position = worldPosition;
        plate.transform.rotation = attachment.rotation * localFacing;
        Vector3 parentScale = attachment.lossyScale;
        // Dividing by the parent's absolute lossy scale keeps the requested world size. A size of
        // 0.5 under a parent scaled by 2 gives a local scale of 0.25, and the floor of 0.01
        // prevents dividing by zero.
        plate.transform.localScale = new Vector3(
            worldScale.x / Mathf.Max(0.01f, Mathf.Abs(parentScale.x)),
            worldScale.y / Mathf.Max(0.01f, Mathf.Abs(parentScale.y)),
            worldScale.z / Mathf.Max(0.01f, Mathf.Abs(parentScale.z)));
    }

    private static Material GetArmorMaterial(Color color, Material fallback)
    {
        // The slot is derived from the colour that Start picked. Steel blue (g 0.48, r 0.36) maps
        // to 0, gold (r 0.88) to 1, and teal (g 0.82) to 2.
        int tier = Mathf.Clamp(color.g > 0.75f ? 2 : color.r > 0.7f ? 1 : 0, 0, 2);
        if (ArmorMaterials[tier] != null) return ArmorMaterials[tier];
        Shader opaque = Shader.Find("Standard");
        // Uses the Standard shader when found, otherwise a copy of the mob's own material.
        Material material = opaque != null ? new Material(opaque) : new Material(fallback);
        material.name = "Muck Replayable Low Poly Armor T" + (tier + 1);
        if (material.HasProperty("_MainTex")) material.mainTexture = null;
        if (material.HasProperty("_Color")) material.color = color;
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.18f + tier * 0.12f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.24f);
        // _Cull set to 0 renders both faces, so the inside of the helmet still shows.
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
        DontDestroyOnLoad(material);
        ArmorMaterials[tier] = material;
        return material;
    }

    private static Mesh GetChestPlateMesh()
    {
        if (chestPlateMesh != null)
        {
            return chestPlateMesh;
        }
        chestPlateMesh = new Mesh { name = "Replayable Chestplate" };
        // A box whose bottom edge is narrower than its top (0.84 versus 1.0 wide), giving a
        // tapered breastplate.
        chestPlateMesh.vertices = new[]
        {
            new Vector3(-0.42f, -0.50f, -0.50f), new Vector3(0.42f, -0.50f, -0.50f),
            new Vector3(0.50f, 0.50f, -0.50f), new Vector3(-0.50f, 0.50f, -0.50f),
            new Vector3(-0.42f, -0.50f, 0.50f), new Vector3(0.42f, -0.50f, 0.50f),
            new Vector3(0.50f, 0.50f, 0.50f), new Vector3(-0.50f, 0.50f, 0.50f)
        };
        chestPlateMesh.triangles = new[]
        {
            0,2,1, 0,3,2, 4,5,6, 4,6,7,
            0,4,7, 0,7,3, 1,2,6, 1,6,5,
            3,7,6, 3,6,2, 0,1,5, 0,5,4
        };
        chestPlateMesh.RecalculateNormals();
        chestPlateMesh.RecalculateBounds();
        DontDestroyOnLoad(chestPlateMesh);
        return chestPlateMesh;
    }

    private static Mesh GetArmorPlateMesh()
    {
        // Created once and shared by every armored mob.
        if (armorPlateMesh != null)
        {
            return armorPlateMesh;
        }
        // The apex is vertex 0, followed by three rings of 8 vertices: indices 1 to 8 at the top,
        // 9 to 16 in the middle and 17 to 24 at the bottom.
        List<Vector3> vertices = new List<Vector3> { new Vector3(0f, 0.42f, 0f) };
        for (int index = 0; index < 3; index++)
        {
            float y = index == 0 ? 0.25f : index == 1 ? -0.02f : -0.42f;
            float radiusX = index == 0 ? 0.31f : index == 1 ? 0.50f : 0.47f;
            float radiusZ = index == 0 ? 0.29f : index == 1 ? 0.46f : 0.43f;
            for (int segment = 0; segment < 8; segment++)
            {
                float angle = (Mathf.PI * 2f * segment) / 8f;
                vertices.Add(new Vector3(Mathf.Sin(angle) * radiusX, y, Mathf.Cos(angle) * radiusZ));
            }
        }
        List<int> triangles = new List<int>();
        for (int segment = 0; segment < 8; segment++)
        {
            int next = (segment + 1) % 8;
            int upper = 1 + segment, upperNext = 1 + next, middle = 9 + segment, middleNext = 9 + next;
            int bottom = 17 + segment, bottomNext = 17 + next;
            // A fan from the apex closes the crown, and the quads join the upper ring to the
            // middle ring.
            triangles.Add(0); triangles.Add(upper); triangles.Add(upperNext);
            AddQuad(triangles, upper, upperNext, middle, middleNext);
            // Skipping segments 0 and 7 leaves a gap in the lowest band. That gap spans the angles
            // from 315 to 45 degrees around +Z, which makes the open face at the front of the
            // plate.
            if (segment != 0 && segment != 7) AddQuad(triangles, middle, middleNext, bottom, bottomNext);
        }
        armorPlateMesh = new Mesh { name = "Muck Replayable Open Face Goblin Helmet", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        armorPlateMesh.RecalculateNormals();
        armorPlateMesh.RecalculateBounds();
        DontDestroyOnLoad(armorPlateMesh);
        return armorPlateMesh;
    }

    private static void AddQuad(List<int> triangles, int topLeft, int topRight, int bottomLeft, int bottomRight)
    {
        // Splits each quad into two triangles with the same winding.
        triangles.Add(topLeft); triangles.Add(bottomRight); triangles.Add(topRight);
        triangles.Add(topLeft); triangles.Add(bottomLeft); triangles.Add(bottomRight);
    }
}
}
