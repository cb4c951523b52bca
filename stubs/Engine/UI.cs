// Stand-in for the game engine, written from the mod's calls; not the real thing.
// UI: rect layout (anchors, pivot, size, corners in screen pixels), canvases, images, buttons, event
// triggers and listener events. Values set are kept and read back; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public partial class Camera : Behaviour { }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
    }

    public partial class CanvasRenderer : Component { }

    /// <summary>
    /// A rectangle laid out in its parent's rectangle. A screen-space canvas at the top covers the
    /// screen (1920x1080, origin bottom-left), so world corners are screen pixels.
    /// </summary>
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>The rectangle in its own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ScreenCanvas(out var c)) size = new Vector2(Screen.width, Screen.height) / c.scaleFactor;
                else
                {
                    var ps = ParentRect().size;
                    size = new Vector2(ps.x * (anchorMax.x - anchorMin.x), ps.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Corners in world space (screen pixels under an overlay canvas): bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = RectToWorld(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = RectToWorld(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = RectToWorld(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = RectToWorld(new Vector3(r.xMax, r.yMin, 0));
        }

        private bool ScreenCanvas(out Canvas canvas)
        {
            canvas = gameObject.GetComponent<Canvas>();
            return canvas != null && canvas.renderMode != RenderMode.WorldSpace
                   && (parent == null || parent.gameObject.GetComponentInParent<Canvas>(true) == null);
        }

        private Rect ParentRect()
            => parent is RectTransform prt ? prt.rect : new Rect(0, 0, Screen.width, Screen.height);

        private Vector3 RectToWorld(Vector3 p)
        {
            if (ScreenCanvas(out var c))
                return new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0) + p * c.scaleFactor;
            var pr = ParentRect();
            var refPoint = pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            var local = new Vector3(refPoint.x + anchoredPosition.x, refPoint.y + anchoredPosition.y, localPosition.z)
                        + localRotation * Vector3.Scale(localScale, p);
            if (parent is RectTransform prt) return prt.RectToWorld(local);
            return parent != null ? parent.TransformPoint(local) : local;
        }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>True when the screen point lies inside the rectangle's world corners (the camera is unused: overlay).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            Vector2 o = c[0], a = (Vector2)c[3] - o, b = (Vector2)c[1] - o, u = screenPoint - o;
            float la = a.x * a.x + a.y * a.y, lb = b.x * b.x + b.y * b.y;
            if (la <= 0f || lb <= 0f) return false;
            float s = (u.x * a.x + u.y * a.y) / la, t = (u.x * b.x + u.y * b.y) / lb;
            return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
        }
    }

    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time; a copied object (Instantiate) gets an empty event of its own.</summary>
    internal interface IRuntimeListeners { }

    /// <summary>A list of listeners called in the order they were added.</summary>
    public partial class UnityEvent : IRuntimeListeners
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public partial class UnityEvent<T0> : IRuntimeListeners
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        // A graphic always sits on a RectTransform.
        internal override void OnAttached()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent(typeof(RectTransform));
        }
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Vertical }
        private float _fillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click: runs onClick when the button is active, enabled and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize }
        private float _scaleFactor = 1f;
        public ScaleMode uiScaleMode { get; set; }
        /// <summary>The canvas on the same object takes this factor (constant pixel size, the one mode here).</summary>
        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                var c = GetComponent<Canvas>();
                if (c != null) c.scaleFactor = value;
            }
        }
    }

    public partial class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerClick = 4 }

    public partial class BaseEventData { }

    public partial class PointerEventData : BaseEventData { }

    /// <summary>A click runs the entries registered for clicks.</summary>
    public partial class EventTrigger : MonoBehaviour
    {
        public partial class TriggerEvent : UnityEvent<BaseEventData> { }
        public partial class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled) return;
            foreach (var e in triggers.ToArray())
                if (e.eventID == EventTriggerType.PointerClick) e.callback.Invoke(eventData);
        }
    }
}
