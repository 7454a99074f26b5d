// Stand-in for the game engine (UnityEngine): objects and the engine's null rule for destroyed ones,
// game objects with components and active flags, behaviours with their calls (Awake on
// AddComponent, Start, Update, ...), coroutines, Instantiate as a deep copy, textures and sprites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _dead;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        // The engine's rule: a destroyed object compares equal to null and tests false.
        private static bool Same(Object a, Object b) => a is null ? b is null || b._dead : b is null ? a._dead : ReferenceEquals(a, b);
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !Same(o, null);
        public override bool Equals(object o) => o is Object x ? Same(this, x) : o is null && _dead;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once (the engine waits for the frame's end): the object leaves the hierarchy and reads as null.</summary>
        public static void Destroy(Object obj)
        {
            // A Transform is skipped silently here; Unity also refuses to destroy one, but it logs
            // an error.
            if (obj == null || obj is Transform)
                return;
            if (obj is GameObject go)
                go.Kill();
            else if (obj is Component c)
            {
                if (c is MonoBehaviour m)
                    m.Bury(c.gameObject.activeInHierarchy);
                c.gameObject._parts.Remove(c);
            }
            obj._dead = true;
        }

        /// <summary>There are no scene loads here, so every object already survives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>().FirstOrDefault();

        private static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g._dead || !g.activeInHierarchy)
                    continue;
                if (g is T t)
                    yield return t;
                foreach (T c in g._parts.OfType<T>().ToArray())
                    yield return c;
            }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, position, rotation);

        // A copy of the whole object with its children and components; references into the copied
        // hierarchy point at the copies, events start empty, and Awake runs on the copies last.
        private static T Clone<T>(T original, Transform parent, bool stays, Vector3? at, Quaternion rotation) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(src, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c)
                    CopyFields(c, (Component)pair.Value, map);
            root.name = src.name + "(Clone)";
            if (at.HasValue)
            {
                root.transform.position = at.Value;
                root.transform.localRotation = rotation;
            }
            root.transform.SetParent(parent, stays);
            if (root.activeInHierarchy)
                GameObject.Activate(root);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { _self = src._self };
            map[src] = go;
            foreach (Component c in src._parts)
                map[c] = c is Transform ? go.transform : go.Add(c.GetType());
            foreach (Transform child in src.transform._kids)
                Copy(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        // Fields marked [NonSerialized] are runtime state the engine would not copy either.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is RectTransform r)
            {
                ((RectTransform)to).CopyFrom(r);
                return;
            }
            if (from is Behaviour b)
                ((Behaviour)to)._on = b._on;
            // Copies every instance field not marked NonSerialized, private and readonly ones
            // included. Unity's Instantiate copies only serialized fields (public or
            // SerializeField, not readonly), so the other fields of a Unity clone keep their
            // initial values.
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Events.UnityEventBase e:
                    return Activator.CreateInstance(e.GetType(), true);
                case RectOffset r:
                    return new RectOffset(r.left, r.right, r.top, r.bottom);
                case Array a:
                    a = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++)
                        a.SetValue(Remap(a.GetValue(i), map), i);
                    return a;
                case IList list when v.GetType().IsGenericType:
                    var fresh = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list)
                        fresh.Add(Remap(item, map));
                    return fresh;
                // Any other reference, such as an instance of a plain class or a Dictionary, is
                // shared between the original and the copy here. Unity gives a clone its own deep
                // copy of serializable class fields and never copies a Dictionary.
                default:
                    return v;
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live object, in the order made: FindObjectsOfType reads it.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _parts = new List<Component>();
        internal bool _self = true;
        private readonly RectTransform _transform;

        /// <summary>
        /// Every object gets a RectTransform here. In Unity a new GameObject has a plain Transform
        /// unless RectTransform is among the component types passed.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            _transform = new RectTransform { _go = this };
            _parts.Add(_transform);
            Transform.Roots.Add(_transform);
            foreach (Type type in components)
                AddComponent(type);
        }

        /// <summary>Always a RectTransform.</summary>
        public Transform transform => _transform;
        public bool activeSelf => _self;
        public bool activeInHierarchy => _self && !_dead && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_self == value || _dead)
                return;
            bool was = activeInHierarchy;
            _self = value;
            Changed(was);
        }

        internal void Changed(bool was)
        {
            bool now = activeInHierarchy;
            if (now && !was)
                Activate(this);
            else if (was && !now)
                Deactivate(this);
        }

        // Awake the first time an object is active, OnEnable each time; down the active children.
        internal static void Activate(GameObject g)
        {
            foreach (Component c in g._parts.ToArray())
                if (c is MonoBehaviour m && g.activeInHierarchy)
                    m.Wake();
            foreach (Transform k in g._transform._kids.ToArray())
                if (k.gameObject._self)
                    Activate(k.gameObject);
        }

        private static void Deactivate(GameObject g)
        {
            foreach (Component c in g._parts.ToArray())
                if (c is MonoBehaviour m)
                    m.Sleep();
            foreach (Transform k in g._transform._kids.ToArray())
                if (k.gameObject._self)
                    Deactivate(k.gameObject);
        }

        internal void Kill()
        {
            if (activeInHierarchy)
                Deactivate(this);
            _transform.Detach();
            Bury(this);
        }

        private static void Bury(GameObject g)
        {
            foreach (Component c in g._parts.ToArray())
            {
                if (c is MonoBehaviour m)
                    m.Bury(false);
                c._dead = true;
            }
            foreach (Transform k in g._transform._kids.ToArray())
                Bury(k.gameObject);
            g._dead = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A transform asked for is the one every object already has.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return _transform;
            Component c = Add(componentType);
            if (c is MonoBehaviour m && activeInHierarchy)
                m.Wake();
            return c;
        }

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _parts.Add(c);
            if (c is MonoBehaviour m)
                MonoBehaviour.Live.Add(m);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _parts)
                if (c is T t)
                    return t;
            return default;
        }

        public T[] GetComponents<T>() => _parts.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(_parts.OfType<T>());
            foreach (Transform k in _transform._kids)
                k.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject._parts)
                        if (c is T found)
                            return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _on = true;

        public bool enabled
        {
            get => _on;
            set
            {
                if (_on == value)
                    return;
                _on = value;
                if (this is MonoBehaviour m && m._awoken && gameObject.activeInHierarchy)
                    m.Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _on && !_dead && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every behaviour in the order added: the frame loop calls them in this order.</summary>
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _routines = new List<Coroutine>();

        // Calls the engine message of that name (Awake, Start, Update, ...) where the class has one,
        // at any visibility.
        internal void Call(string message)
        {
            Type type = GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method != null)
                Host.Guard(() => method.Invoke(this, null));
        }

        internal void Wake()
        {
            if (!_awoken)
            {
                _awoken = true;
                Call("Awake");
            }
            if (_on && !_dead && gameObject.activeInHierarchy)
                Call("OnEnable");
        }

        internal void Sleep()
        {
            StopAllCoroutines();
            if (_awoken && _on)
                Call("OnDisable");
        }

        internal void Bury(bool active)
        {
            if (active)
                Sleep();
            StopAllCoroutines();
            if (_awoken)
                Call("OnDestroy");
        }

        /// <summary>Runs the routine to its first yield now, then on from each frame's coroutine step.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive object, where Unity refuses and logs an error. Such a
            // routine then waits in the list untouched, since StepRoutines skips inactive objects.
            var c = new Coroutine(routine);
            if (c.Step())
                _routines.Add(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in _routines)
                c._done = true;
            _routines.Clear();
        }

        internal void StepRoutines()
        {
            if (!gameObject.activeInHierarchy)
                return;
            foreach (Coroutine c in _routines.ToArray())
                if (!c._done && c.Ready() && !c.Step())
                    _routines.Remove(c);
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator _routine;
        internal bool _done;
        private int _frame;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        // Whatever the routine yields, it goes on at the next frame.
        internal bool Ready() => _frame != Time.frameCount;

        /// <summary>Runs to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            // Ready ignores the yielded value. Unity resumes after a WaitForSeconds only once its
            // time is up, and after a yielded coroutine only once that coroutine ends; here each
            // such wait lasts a single frame.
            _frame = Time.frameCount;
            bool more = false;
            Host.Guard(() => more = _routine.MoveNext());
            _done = !more;
            return more;
        }
    }

    public class Camera : Behaviour { }

    public enum CursorLockMode { None, Locked }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels in memory, row by row from the bottom; outside the texture the wrap mode applies.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored; every texture is a plain Color array.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;

        /// <summary>Uploads to the graphics card in the engine; nothing to upload here.</summary>
        public void Apply() { }

        private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);
        private int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : (v % n + n) % n;
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        /// <summary>
        /// Only rect and pixelsPerUnit are kept; the texture, pivot, extrude, mesh type and border
        /// arguments are dropped. So these sprites, unlike Unity's, carry no texture or pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}
