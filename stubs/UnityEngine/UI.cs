// Stand-in for the game engine (UnityEngine / UnityEngine.UI): canvases, graphics, buttons, scroll
// views, masks and the layout components as data, with the layout arithmetic (layout groups,
// content size fitters, preferred sizes) done plainly when asked and once at each frame's start and end.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Layout runs as plain method calls: LayoutRebuilder walks the tree top down, running each
    /// enabled ContentSizeFitter and then each enabled LayoutGroup's Place. Both get sizes through
    /// LayoutUtility, which asks the enabled layout element, group, text and image parts of an
    /// object and keeps one value. A group's Total sums or takes the largest of its children's
    /// sizes, so sizes nest bottom up on demand. Controls and scroll views keep their state as
    /// plain properties and react only to the pointer handlers called on them.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>The screen is the scaler's 1920 x 1080 reference, so nothing is scaled.</summary>
        public float scaleFactor => 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }

        // The sprite's pixels at the canvas's 100 pixels per unit.
        internal float Preferred(int axis) => sprite == null ? 0f : sprite.rect.size[axis] * 100f / sprite.pixelsPerUnit;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// Its settings are only stored: the engine's scaler sets the canvas's scale factor from the
    /// screen and the reference resolution, while this class acts on nothing and the canvas keeps a
    /// scale of 1.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Marks a canvas whose graphics take pointer events (see EventSystem).</summary>
    public class GraphicRaycaster : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f)
        };
    }

    // Takes the pointer presses under it, as the engine's does, so a press lands on the control
    // and not on some handler further up.
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>
        /// These handlers do nothing here, and transition and colors are only stored; the engine's
        /// Selectable tints targetGraphic with the ColorBlock on hover and press.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }

        /// <summary>The event system's selection came (true) or went (false).</summary>
        internal virtual void Select(bool on) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive())
                onClick.Invoke();
        }
    }

    /// <summary>
    /// Holds the content inside the view and reports where it stands; a drag on it moves the
    /// content. Each LateUpdate it keeps a Clamped content within the view and fires
    /// onValueChanged when the content has moved.
    /// </summary>
    public class ScrollRect : UIBehaviour, IDragHandler
    {
        /// <summary>
        /// An Elastic content stays wherever a drag leaves it, past the edges too; the engine's
        /// Elastic springs it back into the view.
        /// </summary>
        public enum MovementType { Elastic, Clamped }

        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [NonSerialized] private Vector2 _seen;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// This ScrollRect has no handler for the wheel and reads this value nowhere; the engine's
        /// moves the content by the wheel's delta times this sensitivity.
        /// </summary>
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The content's and the view's boxes in the view's space.
        private void Bounds(out Rect c, out Rect v)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 a = View.InverseTransformPoint(corners[0]), b = View.InverseTransformPoint(corners[2]);
            c = new Rect(a, b - a);
            v = View.rect;
        }

        // 1 at the top (or right), 0 at the bottom (or left).
        private float Normalized(int axis)
        {
            Bounds(out Rect c, out Rect v);
            float hidden = c.size[axis] - v.size[axis];
            return hidden <= 0f ? (v.min[axis] > c.min[axis] ? 1f : 0f) : (v.min[axis] - c.min[axis]) / hidden;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content != null && eventData.button == PointerEventData.InputButton.Left)
                content.anchoredPosition += new Vector2(horizontal ? eventData.delta.x : 0f, eventData.delta.y);
        }

        private void LateUpdate()
        {
            if (content == null)
                return;
            if (movementType == MovementType.Clamped)
            {
                Bounds(out Rect c, out Rect v);
                content.anchoredPosition += new Vector2(horizontal ? Offset(c.xMin, c.xMax, v.xMin, v.xMax, content.pivot.x) : 0f,
                    Offset(c.yMin, c.yMax, v.yMin, v.yMax, content.pivot.y));
            }
            if (content.anchoredPosition != _seen)
            {
                _seen = content.anchoredPosition;
                onValueChanged.Invoke(new Vector2(Normalized(0), Normalized(1)));
            }
        }

        // How far the content must move to stay inside the view; a content smaller than the view
        // counts as the view's size about its pivot.
        private static float Offset(float min, float max, float viewMin, float viewMax, float pivot)
        {
            float excess = viewMax - viewMin - (max - min);
            if (excess > 0f)
            {
                min -= excess * pivot;
                max += excess * (1f - pivot);
            }
            return max < viewMax - 0.001f ? viewMax - max : min > viewMin + 0.001f ? viewMin - min : 0f;
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;

        // No flexible size (-1): the element leaves it to the others.
        internal float Get(int axis, int kind) => kind == 0 ? (axis == 0 ? minWidth : minHeight)
            : kind == 1 ? (axis == 0 ? preferredWidth : preferredHeight) : -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit()
        {
            var rect = (RectTransform)transform;
            for (int axis = 0; axis < 2; axis++)
            {
                FitMode mode = axis == 0 ? horizontalFit : verticalFit;
                if (mode != FitMode.Unconstrained)
                    rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, LayoutUtility.Size(rect, axis, mode == FitMode.MinSize ? 0 : 1));
            }
        }
    }

    // Axis 0 is across (width), 1 down (height); kind 0 min, 1 preferred, 2 flexible.
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        internal RectTransform Self => (RectTransform)transform;

        internal List<RectTransform> Kids() => transform._kids.Where(k => k.gameObject.activeSelf
            && !k.GetComponents<LayoutElement>().Any(e => e.enabled && e.ignoreLayout)).Cast<RectTransform>().ToList();

        internal abstract float Total(int axis, int kind);
        internal abstract void Place();

        internal float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        internal float Align(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        // Where a block this long (padding aside) starts, by the child alignment.
        internal float Start(int axis, float used) => (axis == 0 ? padding.left : padding.top) + (Self.rect.size[axis] - used - Pad(axis)) * Align(axis);

        // Places a child from the left or the top edge, as the engine's layout does.
        internal static void Set(RectTransform c, int axis, float pos, float size)
        {
            Vector2 min = c.anchorMin, max = c.anchorMax, s = c.sizeDelta, at = c.anchoredPosition;
            min[axis] = max[axis] = axis == 0 ? 0f : 1f;
            s[axis] = size;
            at[axis] = axis == 0 ? pos + size * c.pivot.x : -pos - size * (1f - c.pivot.y);
            c.anchorMin = min;
            c.anchorMax = max;
            c.sizeDelta = s;
            c.anchoredPosition = at;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool Vertical { get; }

        private bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;

        private void Sizes(RectTransform c, int axis, out float min, out float pref, out float flex)
        {
            if (Control(axis))
            {
                min = LayoutUtility.Size(c, axis, 0);
                pref = LayoutUtility.Size(c, axis, 1);
                flex = LayoutUtility.Size(c, axis, 2);
            }
            else
            {
                min = pref = c.sizeDelta[axis];
                flex = 0f;
            }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight)
                flex = Math.Max(flex, 1f);
        }

        internal override float Total(int axis, int kind)
        {
            bool across = Vertical ^ (axis == 1);
            float min = Pad(axis), pref = min, flex = 0f;
            List<RectTransform> kids = Kids();
            foreach (RectTransform c in kids)
            {
                Sizes(c, axis, out float a, out float b, out float f);
                if (across)
                {
                    min = Math.Max(min, a + Pad(axis));
                    pref = Math.Max(pref, b + Pad(axis));
                    flex = Math.Max(flex, f);
                }
                else
                {
                    min += a + spacing;
                    pref += b + spacing;
                    flex += f;
                }
            }
            if (!across && kids.Count > 0)
            {
                min -= spacing;
                pref -= spacing;
            }
            return kind == 0 ? min : kind == 1 ? Math.Max(min, pref) : flex;
        }

        internal override void Place()
        {
            Along(0);
            Along(1);
        }

        // Along the stacking axis children share the room between their min, preferred and
        // flexible sizes; across it each fills the room or keeps its preferred size.
        private void Along(int axis)
        {
            float size = Self.rect.size[axis], pos = axis == 0 ? padding.left : padding.top, stretch = 0f, lerp = 0f;
            bool across = Vertical ^ (axis == 1);
            if (!across)
            {
                float min = Total(axis, 0), pref = Total(axis, 1), flex = Total(axis, 2);
                if (size > pref)
                {
                    if (flex == 0f)
                        pos = Start(axis, pref - Pad(axis));
                    else
                        stretch = (size - pref) / flex;
                }
                if (min != pref)
                    lerp = Mathf.Clamp01((size - min) / (pref - min));
            }
            foreach (RectTransform c in Kids())
            {
                Sizes(c, axis, out float a, out float b, out float f);
                float s = across ? Mathf.Clamp(size - Pad(axis), a, f > 0f ? size : b) : a + (b - a) * lerp + f * stretch;
                float at = across ? Start(axis, s) : pos;
                if (Control(axis))
                    Set(c, axis, at, s);
                else
                    Set(c, axis, at + (s - c.sizeDelta[axis]) * Align(axis), c.sizeDelta[axis]);
                pos += s + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool Vertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool Vertical => true;
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Size(rect, 0, 1);

        internal static float Size(RectTransform rect, int axis, int kind) => kind == 1 ? Math.Max(Get(rect, axis, 0), Get(rect, axis, 1)) : Get(rect, axis, kind);

        // The engine's rule: among the enabled layout parts of the object, the highest priority
        // (a LayoutElement's 1 over the others' 0) with a value of 0 or more wins, the largest among equals.
        private static float Get(RectTransform rect, int axis, int kind)
        {
            float best = 0f;
            int top = int.MinValue;
            foreach (Component c in rect.gameObject._parts)
            {
                if (c is Behaviour b && !b.enabled)
                    continue;
                float v;
                int priority = 0;
                switch (c)
                {
                    case LayoutElement e: v = e.Get(axis, kind); priority = 1; break;
                    case LayoutGroup g: v = g.Total(axis, kind); break;
                    case TMPro.TMP_Text t: v = kind == 1 ? t.Preferred(axis) : kind == 0 ? 0f : -1f; break;
                    case Image i: v = kind == 1 ? i.Preferred(axis) : kind == 0 ? 0f : -1f; break;
                    default: continue;
                }
                if (v < 0f || priority < top)
                    continue;
                if (priority > top || v > best)
                    best = v;
                top = priority;
            }
            return best;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Sizes and places the whole subtree now: fitters first, then each group's children, top down.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot.gameObject.activeSelf)
                return;
            // Unlike the engine, which works out every width in the tree before any height, this
            // pass fits and places one object at a time, top down; a size read before the part
            // below it is placed keeps its old value until the next pass.
            foreach (ContentSizeFitter f in layoutRoot.GetComponents<ContentSizeFitter>())
                if (f.enabled)
                    f.Fit();
            foreach (LayoutGroup g in layoutRoot.GetComponents<LayoutGroup>())
                if (g.enabled)
                    g.Place();
            foreach (Transform k in layoutRoot._kids)
                ForceRebuildLayoutImmediate((RectTransform)k);
        }
    }
}
