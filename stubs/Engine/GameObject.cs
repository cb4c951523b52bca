// Stand-in for the game engine, written from the mod's calls; not the real thing.
// GameObject, Component, Behaviour, MonoBehaviour: components, activation and the message methods
// (Awake, OnEnable, Start, Update, ..., OnDestroy) found by reflection, private ones included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            Attach(new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored as the layer here. Unity accepts only layers 0 to 31 and logs an error
        /// for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
            => !_destroyed && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            ActiveChanged(was);
        }

        /// <summary>Wakes or sends to sleep this object's behaviours and its children's after a change of activeInHierarchy.</summary>
        internal void ActiveChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (was == now) return;
            foreach (var c in ComponentList.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed)
                {
                    if (now) mb.Activate(); else mb.Deactivate();
                }
            foreach (var child in _transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.ActiveChanged(was);
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            if (c is Transform t)
            {
                if (_transform != null) { t.TakeOver(_transform); ComponentList[0] = t; }
                else ComponentList.Add(t);
                _transform = t;
            }
            else ComponentList.Add(c);
            c.OnAttached();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // Only the swap of a plain Transform for a RectTransform is meaningful.
                if (!componentType.IsInstanceOfType(_transform)) Attach((Transform)Activator.CreateInstance(componentType, true));
                return _transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Retire(activeInHierarchy);
            ComponentList.Remove(c);
            c._destroyed = true;
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (var child in _transform.Children.ToArray()) child.gameObject.DestroyTree();
            bool active = activeInHierarchy;
            foreach (var c in ComponentList.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed) mb.Retire(active);
            _transform.Reparent(null);
            foreach (var c in ComponentList) c._destroyed = true;
            _destroyed = true;
            Live.Remove(this);
        }

        // --- finding components (T may be an interface) ---
        public T GetComponent<T>() => ComponentList.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.ComponentList.OfType<T>());
            foreach (var child in go._transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        // --- copying (Instantiate) ---
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            if (_transform.GetType() != typeof(Transform)) copy.Attach((Transform)Activator.CreateInstance(_transform.GetType(), true));
            map[_transform] = copy._transform;
            copy._transform.CopyPose(_transform);
            foreach (var c in ComponentList)
                if (!(c is Transform))
                {
                    var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.Attach(cc);
                    map[c] = cc;
                }
            foreach (var child in _transform.Children)
                child.gameObject.CopyTree(map)._transform.Reparent(copy._transform);
            return copy;
        }

        /// <summary>Copies component fields (references into the copied tree point at the copies; listener events
        /// start empty) and wakes the copy.</summary>
        internal void FinishCopy(Dictionary<Object, Object> map)
        {
            foreach (var pair in map)
                if (pair.Key is Component src) CopyFields(src, (Component)pair.Value, map);
            WakeTree(this);
        }

        private static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.ComponentList.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed) mb.Activate();
            foreach (var child in go._transform.Children.ToArray()) WakeTree(child.gameObject);
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst)._enabled = sb._enabled;
            if (!s_fields.TryGetValue(src.GetType(), out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                     && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                s_fields[src.GetType()] = fields = list.ToArray();
            }
            // Every instance field declared below the engine base types is copied, private and
            // non-serialized ones included. Unity's Instantiate copies only serialized fields and
            // leaves the others at their initial values.
            foreach (var f in fields)
            {
                object v = f.GetValue(src);
                if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                else if (v is IRuntimeListeners) v = Activator.CreateInstance(v.GetType());
                f.SetValue(dst, v);
            }
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        /// <summary>Called once the component sits on its GameObject, before Awake.</summary>
        internal virtual void OnAttached() { }
        public Transform transform => _gameObject?.transform;
        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && _gameObject != null && _gameObject.activeInHierarchy && mb._awoken)
                    Messages.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;

        internal void Activate()
        {
            if (!_awoken) { _awoken = true; Messages.Send(this, "Awake"); }
            if (_enabled && !_destroyed) Messages.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (_enabled && _awoken) Messages.Send(this, "OnDisable");
            HostLoop.StopCoroutines(this);
        }

        /// <summary>Called as the behaviour is destroyed: OnDisable if it was running, OnDestroy if it had woken.</summary>
        internal void Retire(bool active)
        {
            if (active) Deactivate(); else HostLoop.StopCoroutines(this);
            if (_awoken) Messages.Send(this, "OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => HostLoop.StartCoroutine(this, routine);
    }

    /// <summary>Finds and calls a behaviour's message methods (parameterless, any visibility) by name.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (s_cache.TryGetValue((type, message), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_cache[(type, message)] = m;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            var m = Find(mb.GetType(), message);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { HostLoop.Report(e.InnerException ?? e, $"{mb.GetType().Name}.{message}"); }
        }
    }
}
