// Stand-in for the Unity engine: uGUI (canvases, rect transforms with real anchor layout, graphics, buttons, layout components) and UnityEvents.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates UnityEvents and uGUI. RectTransform computes anchor layout from its parent's rect,
    /// a root Canvas sizes itself to the screen, and the layout, scaling and rebuild classes only
    /// hold settings or have empty bodies.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        /// <summary>
        /// This generic event only stores listeners and cannot invoke them, unlike Unity's.
        /// </summary>
        readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 min = new(0.5f, 0.5f), max = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), size = new(100, 100);
        internal static void Require(Component c) { if (c.gameObject != null && !(c.transform is RectTransform)) c.gameObject.AddComponent(typeof(RectTransform)); }
        Rect ParentRect => parent is RectTransform p ? p.rect : default;
        Vector2 AnchorRef { get { var r = ParentRect; return new Vector2(r.x + r.width * (min.x + (max.x - min.x) * piv.x), r.y + r.height * (min.y + (max.y - min.y) * piv.y)); } }
        public Vector2 anchoredPosition { get { var a = AnchorRef; return new Vector2(localPosition.x - a.x, localPosition.y - a.y); } set { var a = AnchorRef; localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); } }
        public Vector2 anchorMin { get => min; set { var p = anchoredPosition; min = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => max; set { var p = anchoredPosition; max = value; anchoredPosition = p; } }
        public Vector2 pivot { get => piv; set { var p = anchoredPosition; piv = value; anchoredPosition = p; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Rect rect
        {
            get
            {
                var r = ParentRect;
                float w = r.width * (max.x - min.x) + size.x, h = r.height * (max.y - min.y) + size.y;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(size.x * piv.x, size.y * piv.y);
            set { var o = value - offsetMin; size -= o; anchoredPosition += new Vector2(o.x * (1 - piv.x), o.y * (1 - piv.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(size.x * (1 - piv.x), size.y * (1 - piv.y));
            set { var o = value - offsetMax; size += o; anchoredPosition += new Vector2(o.x * piv.x, o.y * piv.y); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var r = ParentRect; var s = this.size;
            if (axis == Axis.Horizontal) s.x = size - r.width * (max.x - min.x); else s.y = size - r.height * (max.y - min.y);
            sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0)); fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0)); fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            // Any non-null camera makes this return false here, while Unity casts a ray from that
            // camera; only a null camera reaches the plane intersection below.
            if (cam != null) return false;
            var n = rect.rotation * Vector3.forward; var o = rect.position;
            if (Math.Abs(n.z) < 1e-6f) return false;
            float t = Vector3.Dot(o - new Vector3(screenPoint.x, screenPoint.y, 0), n) / n.z;
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, t);
            return true;
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas()
        {
            RectTransform.Require(this);
            if (transform is RectTransform rt && rt.parent == null) { rt.sizeDelta = new Vector2(Screen.width, Screen.height); rt.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0); }
        }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        /// <summary>
        /// ForceUpdateCanvases and LayoutRebuilder.ForceRebuildLayoutImmediate have empty bodies
        /// here, so no layout group or content size fitter ever moves or resizes children, unlike
        /// Unity.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
        /// <summary>
        /// GetAlpha always returns 1 here, whereas Unity returns the alpha last set on the
        /// renderer.
        /// </summary>
        public float GetAlpha() => 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
        protected virtual void Update() { if (current == null) current = this; }
        public void SetSelectedGameObject(GameObject selected)
        {
            // Selection here only stores the object; Unity also sends deselect and select events
            // to the old and new objects.
            if (alreadySelecting) return;
            alreadySelecting = true; currentSelectedGameObject = selected; alreadySelecting = false;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : UIBehaviour
    {
        CanvasRenderer cr;
        public Graphic() => RectTransform.Require(this);
        public virtual Color color { get; set; } = new Color(1, 1, 1, 1);
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => cr ??= GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        /// <summary>
        /// Both dirty marks have empty bodies, unlike Unity, which schedules a rebuild of the
        /// graphic.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Text : MaskableGraphic
    {
        public Text() { font = GUI.skin.font; }
        public string text { get; set; } = "";
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Selectable() => RectTransform.Require(this);
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class InputField : Selectable { }

    public class Outline : Shadow { }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public abstract class LayoutGroup : UIBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
