// Stand-in for the game engine (UnityEngine): the transform hierarchy and the RectTransform
// arithmetic (anchors, pivot, sizeDelta, offsets, rect, positions), computed on demand from the
// parent chain. A root screen-space canvas covers the 1920 x 1080 screen at scale 1, so world
// space is screen pixels. Rotation is kept but moves nothing.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each position, scale and rect is worked out on every read by walking up through _parent, so
    /// moving or resizing a parent moves all its descendants at once with nothing to refresh. The
    /// order of _kids, or of Roots for an object with no parent, is what sibling indices, GetChild,
    /// enumeration and Find read, and Attach moves an object from one of these lists to the end of
    /// another.
    /// </summary>
    public abstract class Transform : Component, IEnumerable
    {
        /// <summary>The objects with no parent, in order: the roots of every hierarchy.</summary>
        internal static readonly List<Transform> Roots = new List<Transform>();
        internal Transform _parent;
        internal readonly List<Transform> _kids = new List<Transform>();
        private Vector3 _scale = Vector3.one;
        private Quaternion _rotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent => _parent;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException in this stub, where the engine
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => _kids[index];
        public IEnumerator GetEnumerator() => _kids.ToArray().GetEnumerator();

        public abstract Vector3 localPosition { get; set; }
        public Vector3 localScale { get => _scale; set => _scale = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }

        // A root screen canvas stands apart from whatever it hangs under, as the engine places it.
        internal abstract bool IsScreen { get; }

        public Vector3 position
        {
            get => _parent == null || IsScreen ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null || IsScreen ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => _parent == null || IsScreen ? _scale : Vector3.Scale(_parent.lossyScale, _scale);

        public Vector3 TransformPoint(Vector3 position) => this.position + Vector3.Scale(lossyScale, position);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 d = position - this.position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // A destroyed parent counts as none.
            if (parent == null)
                parent = null;
            if (ReferenceEquals(parent, _parent))
                return;
            bool was = gameObject.activeInHierarchy;
            Vector3 at = position, scale = lossyScale;
            Attach(parent);
            // Only the world position and scale are kept; the engine also keeps the world rotation
            // by changing localRotation, which this stub leaves as it was.
            if (worldPositionStays)
            {
                Vector3 by = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(scale.x / by.x, scale.y / by.y, scale.z / by.z);
                position = at;
            }
            gameObject.Changed(was);
        }

        internal void Attach(Transform parent)
        {
            Detach();
            _parent = parent;
            Siblings.Add(this);
        }

        internal void Detach() => Siblings.Remove(this);

        private List<Transform> Siblings => _parent != null ? _parent._kids : Roots;

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A child by name, or a path of names "a/b/c" down the children.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t._kids.Find(k => k.name == part)) == null)
                    return null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 _min = new Vector2(0.5f, 0.5f), _max = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _size = new Vector2(100f, 100f), _pos;
        private float _z;

        public Vector2 anchorMin { get => _min; set => _min = value; }
        public Vector2 anchorMax { get => _max; set => _max = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _size; set => _size = value; }
        /// <summary>The pivot's place from the anchors' reference point (the anchors' box at the pivot's fractions).</summary>
        public Vector2 anchoredPosition { get => _pos; set => _pos = value; }

        public Vector2 offsetMin
        {
            get => _pos - Vector2.Scale(_size, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _size -= d;
                _pos += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => _pos + Vector2.Scale(_size, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _size += d;
                _pos += Vector2.Scale(d, _pivot);
            }
        }

        internal override bool IsScreen
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas;
            }
        }

        // A root outside any canvas measures against an empty box at the origin.
        private Rect ParentRect => _parent is RectTransform p ? p.rect : default;
        private Vector2 AnchorPoint(Rect p) => p.position + Vector2.Scale(p.size, _min + Vector2.Scale(_max - _min, _pivot));

        /// <summary>In local space, whose origin is the pivot.</summary>
        public Rect rect
        {
            get
            {
                if (IsScreen)
                    return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Vector2 s = Vector2.Scale(ParentRect.size, _max - _min) + _size;
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreen)
                    return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 at = AnchorPoint(ParentRect) + _pos;
                return new Vector3(at.x, at.y, _z);
            }
            set
            {
                _pos = (Vector2)value - AnchorPoint(ParentRect);
                _z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = _size;
            s[i] = size - ParentRect.size[i] * (_max[i] - _min[i]);
            _size = s;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal void CopyFrom(RectTransform o)
        {
            _min = o._min;
            _max = o._max;
            _pivot = o._pivot;
            _size = o._size;
            _pos = o._pos;
            _z = o._z;
            localScale = o.localScale;
            localRotation = o.localRotation;
        }
    }

    /// <summary>Hit tests on the rect arithmetic; the camera is ignored, since screen and world are one.</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            RectangleContainsScreenPoint(rect, screenPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
