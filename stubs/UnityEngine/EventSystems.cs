// Stand-in for the game engine (UnityEngine.EventSystems / UnityEngine.Events): pointer events from
// the raw input sent to the topmost raycast target, the selection, and UnityEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Only listeners added at run time, which a copied object does not take along.</summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> _calls = new List<Delegate>();

        public void RemoveAllListeners() => _calls.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        /// <summary>Screen-space overlay canvases take no camera.</summary>
        public Camera pressEventCamera => null;
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
    }

    /// <summary>
    /// Each frame (Host.Frame) turns the raw pointer into events for the topmost raycast target:
    /// an enabled Graphic with raycastTarget under some Canvas, whose rect holds the pointer and
    /// which no RectMask2D above it keeps out; topmost is the highest sorting order (of the nearest
    /// root or overriding canvas), then the latest in hierarchy order.
    /// Enter and exit go to every object along the target's parent chain that it comes into or
    /// leaves; the other events to the nearest object up from the target with a handler. A click is
    /// a release over the object that took the press; moving while pressed drags.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        private GameObject _selected;
        private PointerEventData[] _pointer;
        private Vector2 _last;

        /// <summary>The one event system, made on first use.</summary>
        public static EventSystem current => _current != null ? _current : _current = new GameObject("EventSystem").AddComponent<EventSystem>();

        public GameObject currentSelectedGameObject => _selected;

        /// <summary>
        /// Only Selectable components hear of the change, through Select(bool). Unity instead sends
        /// ISelectHandler and IDeselectHandler events to every handler on the objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == _selected)
                return;
            GameObject old = _selected;
            _selected = selected;
            if (old != null)
                foreach (Selectable s in old.GetComponents<Selectable>())
                    s.Select(false);
            if (selected != null)
                foreach (Selectable s in selected.GetComponents<Selectable>())
                    s.Select(true);
        }

        internal void Process()
        {
            Vector2 pos = Input.mousePosition;
            if (_pointer == null)
            {
                _pointer = new PointerEventData[3];
                for (int b = 0; b < 3; b++)
                    _pointer[b] = new PointerEventData(this) { button = (PointerEventData.InputButton)b };
                _last = pos;
            }
            GameObject over = Raycast(pos);
            foreach (PointerEventData e in _pointer)
            {
                e.delta = pos - _last;
                e.position = pos;
            }
            _last = pos;
            Hover(_pointer[0], over);
            for (int b = 0; b < 3; b++)
            {
                PointerEventData e = _pointer[b];
                if (Input.GetMouseButtonDown(b))
                    Press(e, over);
                else if (Input.GetMouseButtonUp(b))
                    Release(e, over);
                else if (e.pointerDrag != null && Input.GetMouseButton(b) && e.delta != Vector2.zero)
                    Drag(e);
            }
        }

        private static void Hover(PointerEventData e, GameObject over)
        {
            if (over == e.pointerEnter)
                return;
            List<GameObject> was = Chain(e.pointerEnter), now = Chain(over);
            foreach (GameObject g in was)
                if (!now.Contains(g))
                    Execute<IPointerExitHandler>(g, h => h.OnPointerExit(e));
            e.pointerEnter = over;
            foreach (GameObject g in now)
                if (!was.Contains(g))
                    Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(e));
        }

        private void Press(PointerEventData e, GameObject over)
        {
            e.eligibleForClick = true;
            e.dragging = false;
            Selectable s = over != null ? over.GetComponentInParent<Selectable>() : null;
            SetSelectedGameObject(s != null ? s.gameObject : null);
            GameObject down = Handler<IPointerDownHandler>(over);
            Execute<IPointerDownHandler>(down, h => h.OnPointerDown(e));
            e.pointerPress = down != null ? down : Handler<IPointerClickHandler>(over);
            e.pointerDrag = Handler<IDragHandler>(over);
        }

        private static void Release(PointerEventData e, GameObject over)
        {
            Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            if (e.pointerPress != null && e.pointerPress == Handler<IPointerClickHandler>(over) && e.eligibleForClick)
                Execute<IPointerClickHandler>(e.pointerPress, h => h.OnPointerClick(e));
            // No drop event exists here. Unity sends a drop to the IDropHandler under the pointer
            // before OnEndDrag.
            if (e.pointerDrag != null && e.dragging)
                Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
            e.pointerPress = e.pointerDrag = null;
            e.dragging = e.eligibleForClick = false;
        }

        // A drag taken by another object than the press cancels the press and its click.
        private static void Drag(PointerEventData e)
        {
            if (!e.dragging)
            {
                Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                e.dragging = true;
                if (e.pointerPress != e.pointerDrag)
                {
                    Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                    e.eligibleForClick = false;
                    e.pointerPress = null;
                }
            }
            Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
        }

        private static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                chain.Add(t.gameObject);
            return chain;
        }

        private static bool Handles<T>(Component c) => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);

        private static GameObject Handler<T>(GameObject go) => Chain(go).FirstOrDefault(g => g._parts.Any(Handles<T>));

        private static void Execute<T>(GameObject go, Action<T> call)
        {
            if (go == null)
                return;
            foreach (Component c in go._parts.ToArray())
                if (Handles<T>(c))
                    Host.Guard(() => call((T)(object)c));
        }

        private static GameObject Raycast(Vector2 pos)
        {
            GameObject best = null;
            int order = int.MinValue;
            foreach (Transform root in Transform.Roots.ToArray())
                Walk(root, pos, 0, false, ref best, ref order);
            return best;
        }

        // Depth first, so later objects (drawn over the earlier) win ties.
        private static void Walk(Transform t, Vector2 pos, int sort, bool inCanvas, ref GameObject best, ref int order)
        {
            GameObject go = t.gameObject;
            if (!go._self)
                return;
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas != null && canvas.enabled)
            {
                if (!inCanvas || canvas.overrideSorting)
                    sort = canvas.sortingOrder;
                inCanvas = true;
            }
            if (inCanvas && sort >= order && go._parts.Any(c => c is Graphic g && g.enabled && g.raycastTarget) && Hits(t, pos))
            {
                best = go;
                order = sort;
            }
            foreach (Transform k in t._kids.ToArray())
                Walk(k, pos, sort, inCanvas, ref best, ref order);
        }

        private static bool Hits(Transform t, Vector2 pos)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, pos))
                return false;
            // Only RectMask2D clips hits here. Unity's raycaster also leaves out graphics that a
            // Mask clips away, and those under a CanvasGroup with blocksRaycasts off.
            for (; t != null; t = t.parent)
                foreach (Component c in t.gameObject._parts)
                    if (c is RectMask2D m && m.enabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, pos))
                        return false;
            return true;
        }
    }
}
