using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MuckReforged;

// A topmost, nearly transparent uGUI image under one IMGUI rectangle, so clicks on an
// IMGUI panel do not also reach the game's own menu controls beneath it.
sealed class UiRectInputBlocker : IDisposable
{
    readonly string name;
    GameObject? root;
    RectTransform? area;
    Rect shown;

    internal UiRectInputBlocker(string name) => this.name = name;

    internal void Show(Rect rect)
    {
        if (root == null) Create();
        if (!rect.Equals(shown))
        {
            // IMGUI measures from the top left of the screen, as does this anchor.
            area!.anchoredPosition = new Vector2(rect.x, -rect.y);
            area.sizeDelta = new Vector2(rect.width, rect.height);
            shown = rect;
        }
        if (!root!.activeSelf) root.SetActive(true);
    }

    internal void Hide()
    {
        if (root != null && root.activeSelf) root.SetActive(false);
    }

    public void Dispose()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        area = null;
    }

    void Create()
    {
        root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        Object.DontDestroyOnLoad(root);
        var canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = short.MaxValue;
        var child = new GameObject("Area", typeof(RectTransform), typeof(Image));
        child.transform.SetParent(root.transform, false);
        var image = child.GetComponent<Image>();
        image.color = new Color(0f, 0f, 0f, 0.001f);
        image.raycastTarget = true;
        area = (RectTransform)child.transform;
        area.anchorMin = area.anchorMax = area.pivot = new Vector2(0f, 1f);
        shown = default;
        area.sizeDelta = Vector2.zero;
    }
}
