/*
 * Provides UI helpers and an item patch. StabilizeCustomButton makes a button fully visible,
 * clickable and last among its siblings, and ClampToParent nudges a rect back inside its parent's
 * rect minus padding. A Harmony postfix on Item.UpdateMesh registers every item with
 * GrassPressService, then enlarges wheat items, stops them tipping and sets their outline width.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged;

internal static class NativeUiLayoutSafety
{
    internal static void StabilizeCustomButton(Button button)
    {
        if (button == null) return;

        var layoutElement = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
        // Layout is ignored only when the parent has no LayoutGroup; under a LayoutGroup the
        // button is still placed by it.
        layoutElement.ignoreLayout = button.transform.parent?.GetComponent<LayoutGroup>() == null;

        var canvasGroup = button.GetComponent<CanvasGroup>() ?? button.gameObject.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        button.transform.SetAsLastSibling();
    }

    internal static void ClampToParent(RectTransform rect, float padding)
    {
        var parent = rect != null ? rect.parent as RectTransform : null;
        // Parents one unit or less wide or tall are skipped, since there is no usable area to
        // clamp into.
        if (rect == null || parent == null || parent.rect.width <= 1f || parent.rect.height <= 1f)
        {
            return;
        }

        // Pending layout is flushed first so the world corners are current.
        Canvas.ForceUpdateCanvases();
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        var left = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var bottom = float.PositiveInfinity;
        var top = float.NegativeInfinity;
        foreach (var corner in corners)
        {
            // Corners are converted into parent space and boxed by min and max, so a rotated or
            // scaled rect still gives axis-aligned edges.
            var local = parent.InverseTransformPoint(corner);
            left = Mathf.Min(left, local.x);
            right = Mathf.Max(right, local.x);
            bottom = Mathf.Min(bottom, local.y);
            top = Mathf.Max(top, local.y);
        }

        var bounds = parent.rect;
        var correction = Vector2.zero;
        // Only one side per axis is corrected, and the low side is checked first. With xMin -100,
        // padding 10 and left -120, correction.x is 30.
        if (left < bounds.xMin + padding) correction.x += (bounds.xMin + padding) - left;
        else if (right > bounds.xMax - padding) correction.x -= right - (bounds.xMax - padding);
        if (bottom < bounds.yMin + padding) correction.y += (bounds.yMin + padding) - bottom;
        else if (top > bounds.yMax - padding) correction.y -= top - (bounds.yMax - padding);
        rect.anchoredPosition += correction;
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.UpdateMesh))]
internal static class GroundWheatVisibilityPatch
{
    private static void Postfix(Item __instance)
    {
        if (__instance == null) return;
        // Every item is registered, before the wheat filter runs.
        GrassPressService.Register(__instance);
        if (__instance.item == null || !string.Equals(__instance.item.name, "Wheat", System.StringComparison.OrdinalIgnoreCase)) return;
        var scale = __instance.transform.localScale;
        // Max only raises the horizontal scale to at least 1.6, keeping larger values and leaving
        // y unchanged.
        scale.x = Mathf.Max(scale.x, 1.6f);
        scale.z = Mathf.Max(scale.z, 1.6f);
        __instance.transform.localScale = scale;
        var body = __instance.GetComponent<Rigidbody>();
        if (body != null) body.constraints |= RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        var renderer = __instance.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            renderer.enabled = true;
            // Reading renderer.material gives this renderer its own material instance, so only
            // this item's outline changes.
            var material = renderer.material;
            if (material != null && material.HasProperty("_OutlineWidth")) material.SetFloat("_OutlineWidth", 0.10f);
        }
    }
}
